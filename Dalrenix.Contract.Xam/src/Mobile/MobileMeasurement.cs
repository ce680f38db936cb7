/*
 * Extends Measurement with new and deleted flags, returns MeasurementId as Id, links a
 * PreviousValue MobileMeasurement, and exposes MeasurementType through a typed view.
 */
using System;

namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileMeasurement : Measurement, IMobileSyncEntity
    {
        public Guid? Id { get { return MeasurementId; } }

        public bool IsNew { get; set; }

        public bool IsDeleted { get; set; }

        public MobileMeasurement PreviousValue { get; set; }

        public MobileMeasurementType MobileMeasurementType
        {
            // Reads null when MeasurementType is not a MobileMeasurementType.
            get { return MeasurementType as MobileMeasurementType; }
            set { MeasurementType = value; }
        }
    }
}
