/*
 * Adds deleted and value-needed flags to AssetGroup. HasValueNeeded is computed as the OR of the
 * form and measurement flags.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileAssetGroup : AssetGroup
    {
        public bool IsDeleted { get; set; }

        public bool HasFormValueNeeded { get; set; }

        public bool HasMeasurementValueNeeded { get; set; }

        public bool HasValueNeeded { get { return HasMeasurementValueNeeded || HasFormValueNeeded; } }
    }
}
