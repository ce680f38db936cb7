/*
 * Moves the stack of open asset selector pages from wherever it is to the path for a new target,
 * reusing the selectors that already match. Each selector after the first has a parent entity. The
 * target's path is ancestor groups followed by ancestor assets, and selector i+1 is matched
 * against path item i. Pages past the first mismatch are closed from the top, and the missing ones
 * are opened in path order. Menu, selector and asset-opening calls come from the
 * AbstractAssetNavigator base, which is built from the IAssetMenu passed in.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Dalrenix.Mobile.Xam.Pages.Navigation
{
    internal class UnrelatedAssetNavigator : AbstractAssetNavigator
    {
        internal UnrelatedAssetNavigator(IAssetMenu assetMenu)
            : base(assetMenu)
        {
        }

        public async override Task NavigateTo(MobileAsset target, bool openAsset = true)
        {
            // Clears the old selection before the stack changes, so no highlight is left on a
            // selector that stays open.
            CurrentAssetSelector.DeselectAll();
            
            // An asset with children gets its own selector. A leaf is shown inside its parent
            // asset's selector, or inside its group's selector if it has no parent asset.
            if (target.HasChildren)
                await UpdateNavigationStack(target.AssetGroup, target);
            else if (target.ParentAsset != null)
                await UpdateNavigationStack(target.AssetGroup, target.ParentAsset);
            else
                await UpdateNavigationStack(target.AssetGroup, null);

            if (openAsset)
            {
                OpenAsset(target);
                // A leaf has no selector of its own, so it is highlighted in the now-current
                // selector and the menu is hidden. For an asset with children the menu stays
                // shown.
                if (!target.HasChildren)
                {
                    await CurrentAssetSelector.Select(target, true);
                    HideAssetMenu();
                }
            }
        }
        
        public async override Task NavigateTo(MobileAssetGroup target)
        {
            ShowAssetMenu();
            CurrentAssetSelector.DeselectAll();

            await UpdateNavigationStack(target, null);
        }

        private async Task UpdateNavigationStack(MobileAsset asset)
        {
            await UpdateNavigationStack(asset.AssetGroup, asset);
        }

        /// <summary>
        /// With both arguments null, nothing is kept and every selector page is closed.
        /// </summary>
        private async Task UpdateNavigationStack(AssetGroup group, Asset asset = null)
        {
            var targetGroupId = group?.AssetGroupId;
            var targetAssetId = asset?.AssetId;

            if (!targetGroupId.HasValue && !targetAssetId.HasValue)
            {
                await CloseAllAssetSelectorPages();
                return;
            }

            List<MobileAssetGroup> targetGroups = null;
            var targetGroupCount = 0;
            if (targetGroupId.HasValue)
            {
                targetGroups = DatabaseService.Instance.GetAncestorGroups(targetGroupId.Value);
                targetGroupCount = targetGroups.Count;
            }

            List<MobileAsset> targetAssets = null;
            var targetAssetCount = 0;
            if (targetAssetId.HasValue)
            {
                targetAssets = DatabaseService.Instance.GetAncestorAssets(targetAssetId.Value, true);
                targetAssetCount += targetAssets.Count;
            }

            // Number of path items, groups first and then assets. It bounds how many selectors
            // past the first can be matched.
            var targetItemCount = targetGroupCount + targetAssetCount;
            var firstMismatchIndx = 0;
            AssetSelectorPage.IParentEntity proposedParent;

            // Stops at the first selector whose parent differs in kind or ID from its path item,
            // or when either the open selectors or the path run out. Example: parents [none, A, B,
            // X] against the group path [A, B, C] stop at index 2.
            while (firstMismatchIndx + 1 < CurrentAssetSelectors.Count &&
                   firstMismatchIndx < targetItemCount)
            {
                proposedParent = CurrentAssetSelectors[firstMismatchIndx + 1].ParentEntity;

                if (firstMismatchIndx < targetGroupCount)
                {
                    var proposedAssetGroupId = targetGroups[firstMismatchIndx].AssetGroupId;

                    if (proposedParent.IsAsset ||
                        proposedAssetGroupId != proposedParent.AssetGroupId)
                        break;
                }
                else if (firstMismatchIndx < (targetAssetCount + targetGroupCount))
                {
                    var proposedAssetId = targetAssets[firstMismatchIndx - targetGroupCount].AssetId;

                    if (proposedParent.IsGroup ||
                        proposedAssetId != proposedParent.AssetId)
                        break;
                }
                else
                    break;

                firstMismatchIndx++;
            }

            // Closes from the top down until firstMismatchIndx + 1 selectors remain. In the
            // example, one page (X) is closed, which leaves root, A and B.
            for (var ndx = CurrentAssetSelectors.Count - 1; ndx > firstMismatchIndx; ndx--)
            {
                await CloseCurrentAssetSelectorPage();
            }

            var currentAssetSelector = CurrentAssetSelector;

            // Reopens the groups from the mismatch point onward. In the example only C is opened.
            if (targetGroupCount > 0)
            {
                for (var ndx = firstMismatchIndx; ndx < targetGroups.Count; ndx++)
                {
                    var assetGroup = targetGroups[ndx];
                    await OpenAssetSelector(assetGroup);
                }
            }

            if (targetAssetCount > 0)
            {
                // When the mismatch came inside the asset part of the path, the matched assets are
                // skipped. If it came inside the group part, the assets are opened from index 0.
                for (var ndx = System.Math.Max(0, firstMismatchIndx - targetGroupCount); ndx < targetAssets.Count; ndx++)
                {
                    var targetAsset = targetAssets[ndx];

                    // Opening stops at the first asset without children, because leaves never get
                    // a selector page.
                    if (!targetAsset.HasChildren)
                        break;

                    await OpenAssetSelector(targetAsset);
                }
            }
        }
    }
}
