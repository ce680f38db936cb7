/*
 * Internal contract for the asset menu, which can be shown or hidden and keeps a list of open
 * selector pages; calls that open a selector for a group or asset, or close the current one, hand
 * back an AssetSelectorPage.
 */
using Dalrenix.Contract.Xam.Mobile;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrenix.Mobile.Xam.Pages.Navigation
{
    internal interface IAssetMenu
    {
        void ShowAssetMenu();

        void HideAssetMenu();

        AssetSelectorPage CurrentAssetSelector { get; }
        List<AssetSelectorPage> CurrentAssetSelectors { get; }
        Task<AssetSelectorPage> OpenAssetSelector(MobileAssetGroup assetGroup);
        Task<AssetSelectorPage> OpenAssetSelector(MobileAsset asset);

        Task<AssetSelectorPage> CloseCurrentAssetSelector();

        void OpenAsset(MobileAsset asset);
    }
}
