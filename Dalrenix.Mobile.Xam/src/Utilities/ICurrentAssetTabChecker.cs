/*
 * Says whether a given asset subpage is the tab currently shown.
 */
using Dalrenix.Mobile.Xam.Pages;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public interface ICurrentAssetTabChecker
    {
        bool IsCurrentTab(AbstractAssetSubpage assetTab);
    }
}
