/*
 * Contract for a page that shows one asset, with an overall dirty flag, a dirty flag for each tab
 * and a refresh hook; it also says which tab is current.
 */
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Pages
{
    public interface IAssetPage : ICurrentAssetTabChecker
    {
        bool IsDirty { get; }

        bool IsMeasurementsDirty { get; }
        
        bool IsFormsDirty { get; }
        
        bool IsNotesDirty { get; }

        bool IsAttachmentsDirty { get; }

        bool IsPropertiesDirty { get; }

        MobileAsset Asset { get; set; }

        void RefreshIfNecessary();
    }
}
