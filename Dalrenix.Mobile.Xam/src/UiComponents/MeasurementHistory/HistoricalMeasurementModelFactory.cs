/*
 * Chooses the history view model for a measurement from its measurement type. A type with valid
 * values always gets the valid-values model. Otherwise the data type id picks one of six typed
 * models, and an unmatched id yields null.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Validators;

namespace Dalrenix.Mobile.Xam.UiComponents.MeasurementHistory
{
    internal class HistoricalMeasurementModelFactory
    {
        public static IMeasurementHistoryViewModel Create(MobileMeasurement measurement)
        {
            var mobileMeasurementType = measurement.MobileMeasurementType;
            // Each call builds one adapter and one validator for this measurement, and whichever
            // model is returned receives both.
            var adapter = new HistoricalMeasurementAdapter(measurement);

            var validator = new MeasurementValidator(mobileMeasurementType);

            // This check comes before the data type checks, so valid values win over any data
            // type. For example, an integer type with valid values still gets
            // ValidValuesHistoricalMeasurementViewModel.
            if (mobileMeasurementType.HasValidValues)
            {
               return new ValidValuesHistoricalMeasurementViewModel(adapter, mobileMeasurementType.ValidValues, validator);
            }
            // The data type checks are mutually exclusive id comparisons, so their order only
            // matters for readability.
            if (DataType.BooleanTypeId.Equals(mobileMeasurementType.DataType.DataTypeId))
            {
               return new BooleanHistoricalMeasurementViewModel(adapter, validator);
            }
            if (DataType.IntegerTypeId.Equals(mobileMeasurementType.DataType.DataTypeId))
            {
               return new IntegerHistoricalMeasurementViewModel(adapter, validator);
            }
            if (DataType.DecimalTypeId.Equals(mobileMeasurementType.DataType.DataTypeId))
            {
               return new DecimalHistoricalMeasurementViewModel(adapter, validator);
            }
            if (DataType.TextTypeId.Equals(mobileMeasurementType.DataType.DataTypeId))
            {
               return new StringHistoricalMeasurementViewModel(adapter, validator);
            }
            if (DataType.DateTypeId.Equals(mobileMeasurementType.DataType.DataTypeId))
            {
               return new DateHistoricalMeasurementViewModel(adapter, validator);
            }
            if (DataType.DateTimeTypeId.Equals(mobileMeasurementType.DataType.DataTypeId))
            {
               return new DateTimeHistoricalMeasurementViewModel(adapter, validator);
            }
            // Any data type id not matched above reaches this line, and the caller receives null
            // instead of a view model.
            return null;
        }
    }
}
