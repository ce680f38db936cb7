/*
 * Adds one settable value-needed flag to AssetMeasurementType.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileAssetMeasurementType : AssetMeasurementType
    {
        public bool HasValueNeeded { get; set; }
    }
}
