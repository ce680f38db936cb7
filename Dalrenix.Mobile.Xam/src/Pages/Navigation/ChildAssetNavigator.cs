/*
 * Navigator that drills downward. A target with children, or a group, gets a new selector opened
 * for it, and selection is cleared in the selector it came from. A leaf asset is opened with the
 * menu hidden.
 */
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Pages.Navigation
{
    internal class ChildAssetNavigator : AbstractAssetNavigator
    {
        internal ChildAssetNavigator(IAssetMenu assetMenu) : base(assetMenu)
        {
        }

        /// <summary>
        /// Navigate to asset. If asset has children, open asset selector.
        /// </summary>
        public override async Task NavigateTo(MobileAsset target, bool openAsset = true)
        {
            // This is captured before opening because afterwards CurrentAssetSelector returns the
            // new child selector. DeselectAll must act on the parent.
            var parentAssetSelector = CurrentAssetSelector;

            if (target.HasChildren)
            {
                await OpenAssetSelector(target);
                parentAssetSelector.DeselectAll();
            }
            
            if (openAsset)
            {
                OpenAsset(target);

                // Only a leaf hides the menu. An asset with children leaves the menu visible on
                // its new selector. With openAsset false, only the selector step runs.
                if (!target.HasChildren)
                {
                    HideAssetMenu();
                }
            }
        }

        /// <summary>
        /// Navigate to asset group. Open asset selector.
        /// </summary>
        public override async Task NavigateTo(MobileAssetGroup target)
        {
            var parentAssetSelector = CurrentAssetSelector;
            await OpenAssetSelector(target);
            parentAssetSelector.DeselectAll();
        }
    }
}
