/*
 * Builds a readable location string for an asset or asset group from ancestor lists fetched
 * through the shared DatabaseService instance. The asset overload first puts its group's path in
 * front, then appends the asset's own ancestors and, on request, the asset's name.
 */
using System;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public class AssetPathUtil
    {
        /// <summary>
        /// Returns null when the asset or its id is missing. For example, with group ancestors
        /// [G1], asset ancestors [A1], an asset named X and includeAsset true, the result is "G1
        /// &gt; A1 &gt; X".
        /// </summary>
        public static string GetPath(Asset asset, bool includeAsset = false)
        {
            if (asset == null || asset.AssetId == null)
                return null;

            // A null group path becomes empty so the concatenation still works. A non-empty one
            // ends with ">" after its own Trim, so the added space restores the separator.
            var path = GetPath(asset.AssetGroup) ?? "";
            if (!string.IsNullOrEmpty(path))
                path += " ";

            var assetId = asset.AssetId.Value;
            var ancestors = DatabaseService.Instance.GetAncestorAssets(assetId);

            // The asset ancestor list may be null, in which case only the group prefix and the
            // optional name remain.
            if (ancestors != null)
        {
                foreach (var ancestor in ancestors)
                    path += ancestor.Name + " > ";
        }

            if (includeAsset)
                path += asset.Name;

            return path.Trim();
        }

        /// <summary>
        /// Returns null for a missing group or id. Each ancestor name is followed by " &gt; ", and
        /// Trim removes only the trailing space.
        /// </summary>
        public static string GetPath(AssetGroup group)
        {
            if (group == null || group.AssetGroupId == null)
                return null;

            var groupId = group.AssetGroupId.Value;
            var ancestors = DatabaseService.Instance.GetAncestorGroups(groupId);
            var path = "";
            foreach (var ancestor in ancestors)
                path += ancestor.Name + " > ";

            return path.Trim();
        }
    }
}
