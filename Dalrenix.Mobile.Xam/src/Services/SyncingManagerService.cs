/*
 * Defines a snapshot of sync progress (step, current item and total) and an exception type for
 * sync failures that can carry the id of the asset involved.
 */
using System;

namespace Dalrenix.Mobile.Xam.Services
{
    struct SyncProgress
    {
        public SyncProgressSteps CurrentStep { get; set; }
        public int? CurrentItem { get; set; }
        public int? TotalItemCount { get; set; }
    }

    /// <summary>
    /// A sync exception that has additional information
    /// </summary>
    public class SyncException : Exception
    {
        /// <summary>
        /// AssetId is set only in the constructors. It stays null when no asset id is passed.
        /// </summary>
        public readonly Guid? AssetId;

        public SyncException() : base() { }

        public SyncException(string message, Guid? assetId = null) : base(message)
        {
            AssetId = assetId;
        }

        public SyncException(string message, Exception inner, Guid? assetId = null) : base(message, inner)
        {
            AssetId = assetId;
        }
    }
}
