/*
 * Presents a measurement type as an entity for the measurement view models. The prompt is the
 * type's name, and `Value` is always null. `IsEditable` and `ShowDifference` are always true.
 * `Detail` builds a "Previous:" line from the last recorded value. It reformats decimal, integer,
 * date and date-time values for display, and appends the unit when a previous value exists.
 */
using System;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.UiComponents.Measurements
{
    using Contract = Dalrenix.Contract.Xam;

    internal class MeasurementTypeAdapter : AbstractEntityAdapter<Contract.Mobile.MobileMeasurementType>
    {
        private readonly Contract.Mobile.MobileMeasurementType _measurementType;
        internal MeasurementTypeAdapter(Contract.Mobile.MobileMeasurementType measurementType)
        {
            _measurementType = measurementType;
        }
        public override Contract.Mobile.MobileMeasurementType Entity => _measurementType;
        public override string Prompt => _measurementType.Name;
        /// <summary>
        /// The adapter holds no current value of its own, so this is always null.
        /// </summary>
        public override string Value => null;
        public override bool HasValueNeeded => _measurementType.HasValueNeeded;
        protected override Contract.Unit Unit { get => _measurementType.Unit; }
        public override string Detail
        {
            get
            {
                // This starts from the raw stored text, so text types, boolean types and values
                // that fail to parse are shown as stored.
                string formattedPreviousValue = PreviousValue;
                switch (_measurementType.DataType.DataTypeId)
                {
                    case var id when Contract.DataType.DecimalTypeId.Equals(id):
                        // Decimal text is parsed in the stored format, then reformatted for
                        // display.
                        if (DecimalUtil.TryParseFromDb(PreviousValue, out decimal decimalValue))
                        {
                            formattedPreviousValue = DecimalUtil.FormatForUi(decimalValue);
                        }
                        break;
                    case var id when Contract.DataType.IntegerTypeId.Equals(id):
                        if (IntegerUtil.TryParse(PreviousValue, out int intValue))
                        {
                            formattedPreviousValue = IntegerUtil.Format(intValue);
                        }
                        break;
                    case var id when Contract.DataType.DateTypeId.Equals(id):
                        // `DateTime.TryParse` here uses the current culture's conventions to read
                        // the stored text.
                        if (DateTime.TryParse(PreviousValue, out DateTime dateValue))
                        {
                            formattedPreviousValue = DateUtil.FormatForUi(dateValue);
                        }
                        break;
                    case var id when Contract.DataType.DateTimeTypeId.Equals(id):
                        if (DateTime.TryParse(PreviousValue, out DateTime dateTimeValue))
                        {
                            formattedPreviousValue = DateTimeUtil.FormatForUi(dateTimeValue);
                        }
                        break;
                }

                // Without a previous value, the line is "Previous: N/A" with no unit appended.
                // Otherwise the unit string follows the value. For example, an integer previous
                // value of "5" becomes "Previous: " plus the formatted 5 plus the unit string.
                return $"Previous: {(formattedPreviousValue == null ? "N/A" : formattedPreviousValue + UnitStr)}";
            }
        }
        public override bool IsEditable => true;
        /// <summary>
        /// This is null when the type has no previous value, which leads `Detail` to show "N/A".
        /// </summary>
        public override string PreviousValue => _measurementType.PreviousValue?.ValueText;
        public override bool ShowDifference => true;
    }
}
