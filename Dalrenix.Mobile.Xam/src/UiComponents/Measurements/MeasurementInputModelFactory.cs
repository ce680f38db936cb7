/*
 * Chooses the input view model for a measurement type. The type is wrapped in a
 * `MeasurementTypeAdapter` and a `MeasurementValidator`, which are both passed to whichever model
 * is built, along with the history delegate. A type with a valid-value list always gets the
 * valid-values model, whatever its data type. Any other type is dispatched on its data type id. An
 * unrecognised id yields null, so callers must handle that.
 */
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;
using System.Threading.Tasks;

namespace Dalrenix.Mobile.Xam.UiComponents.Measurements
{
    using Contract = Dalrenix.Contract.Xam;

    internal class MeasurementInputModelFactory
    {
        public static AbstractEntityViewModel<Contract.Mobile.MobileMeasurementType> Create(Contract.Mobile.MobileMeasurementType measurementType, MeasurementHistoryDelegate historyDelegate)
        {
            MeasurementTypeAdapter measurementTypeAdapter = new MeasurementTypeAdapter(measurementType);
            MeasurementValidator validator = new MeasurementValidator(measurementType);

            // The valid-values check comes first, so it takes precedence over every data-type case
            // below.
            if (measurementType.HasValidValues) return new ValidValuesMeasurementViewModel(measurementTypeAdapter, measurementType.ValidValues, historyDelegate, validator);

            // The ids are compared with `Equals` in `when` guards rather than constant case
            // labels. The first matching case wins.
            switch (measurementType.DataType.DataTypeId)
            {
                case var id when Contract.DataType.BooleanTypeId.Equals(id):
                    return new BooleanMeasurementViewModel(measurementTypeAdapter, historyDelegate, validator);
                case var id when Contract.DataType.IntegerTypeId.Equals(id):
                    return new IntegerMeasurementViewModel(measurementTypeAdapter, historyDelegate, validator);
                case var id when Contract.DataType.DecimalTypeId.Equals(id):
                    return new DecimalMeasurementViewModel(measurementTypeAdapter, historyDelegate, validator);
                case var id when Contract.DataType.TextTypeId.Equals(id):
                    return new StringMeasurementViewModel(measurementTypeAdapter, historyDelegate, validator);
                case var id when Contract.DataType.DateTypeId.Equals(id):
                    return new DateMeasurementViewModel(measurementTypeAdapter, historyDelegate, validator);
                case var id when Contract.DataType.DateTimeTypeId.Equals(id):
                    return new DateTimeMeasurementViewModel(measurementTypeAdapter, historyDelegate, validator);
                default:
                    // The result is null for any data type id not listed above.
                    return null;
            }
        }
        /// <summary>
        /// The history buttons on the measurement view models await this callback, passing the
        /// measurement type whose history should be shown.
        /// </summary>
        public delegate Task MeasurementHistoryDelegate(Contract.Mobile.MobileMeasurementType measurementType);
    }
}
