/*
 * Adds deleted and value-needed flags and a PreviousValue MobileMeasurement to MeasurementType.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileMeasurementType : MeasurementType
    {
        public bool IsDeleted { get; set; }

        public bool HasValueNeeded { get; set; }

        public MobileMeasurement PreviousValue { get; set; }
    }
}
