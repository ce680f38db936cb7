/*
 * Extends Asset with new, deleted and value-needed flags and a nullable distance, and returns
 * AssetId as the interface Id.
 */
using System;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileAsset : Asset, IMobileSyncEntity
    {
        public Guid? Id { get { return AssetId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public bool HasFormValueNeeded { get; set; }

        public bool HasMeasurementValueNeeded { get; set; }

        /// <summary>
        /// True when either flag is set. It has no setter and stores nothing of its own.
        /// </summary>
        public bool HasValueNeeded { get { return HasMeasurementValueNeeded || HasFormValueNeeded; } }

        public double? Distance { get; set; }
    }
}
