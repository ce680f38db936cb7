/*
 * Navigation contract that moves the asset selector stack to an asset or a group, or closes one or
 * all selector pages.
 */
using Dalrenix.Contract.Xam.Mobile;
using System.Threading.Tasks;

namespace Dalrenix.Mobile.Xam.Pages.Navigation
{
    public interface IAssetNavigator
    {
        Task NavigateTo(MobileAsset target, bool openAsset = true);

        Task NavigateTo(MobileAssetGroup target);

        Task<AssetSelectorPage> CloseCurrentAssetSelectorPage();

        Task CloseAllAssetSelectorPages();
    }
}
