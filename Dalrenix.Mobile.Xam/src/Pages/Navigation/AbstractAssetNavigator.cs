/*
 * Base for asset navigators. It holds one IAssetMenu and exposes that menu's selector-page and
 * visibility operations to subclasses, which implement the two NavigateTo overloads. Every helper
 * here forwards directly to the menu, so the menu owns the stack of selector pages and whether the
 * menu is shown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Pages.Navigation
{
    internal abstract class AbstractAssetNavigator : IAssetNavigator
    {
        /// <summary>
        /// Set once by the constructor. All selector and visibility state used by this class and
        /// its subclasses is read or changed through this menu.
        /// </summary>
        protected readonly IAssetMenu _assetMenu;

        public abstract Task NavigateTo(MobileAsset asset, bool openAsset = true);
        public abstract Task NavigateTo(MobileAssetGroup group);

        internal AbstractAssetNavigator(IAssetMenu assetMenu)
        {
            _assetMenu = assetMenu;
        }

        /// <summary>
        /// Closes current asset selector page. Returns closed asset selector page or null.
        /// </summary>
        public async Task<AssetSelectorPage> CloseCurrentAssetSelectorPage()
        {
            return await _assetMenu.CloseCurrentAssetSelector();
        }

        /// <summary>
        /// Calls CloseCurrentAssetSelectorPage repeatedly and stops at the first null result. It
        /// ends only when the menu reports that no page was closed.
        /// </summary>
        public async Task CloseAllAssetSelectorPages()
        {
            while (await CloseCurrentAssetSelectorPage() != null);
        }
        
        protected void ShowAssetMenu()
        {
            _assetMenu.ShowAssetMenu();
        }

        protected void HideAssetMenu()
        {
            _assetMenu.HideAssetMenu();
        }

        /// <summary>
        /// Reads through to the menu on every access. A value captured before OpenAssetSelector
        /// still refers to the previous selector afterwards.
        /// </summary>
        protected AssetSelectorPage CurrentAssetSelector { get => _assetMenu.CurrentAssetSelector; }
        protected List<AssetSelectorPage> CurrentAssetSelectors { get => _assetMenu.CurrentAssetSelectors; }

        protected async Task<AssetSelectorPage> OpenAssetSelector(MobileAssetGroup group)
        {
            return await _assetMenu.OpenAssetSelector(group);
        }

        protected async Task<AssetSelectorPage> OpenAssetSelector(MobileAsset asset)
        {
            return await _assetMenu.OpenAssetSelector(asset);
        }

        protected void OpenAsset(MobileAsset asset)
        {
            _assetMenu.OpenAsset(asset);
        }
    }
}
