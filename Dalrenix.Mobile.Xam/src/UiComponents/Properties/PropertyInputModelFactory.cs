/*
 * Builds the input-row view model for an asset property, a location or a barcode. Create checks
 * for a choice list first and then matches the data type id against the known DataType ids,
 * pairing every result with the same adapter and validator. CreateLocation and CreateBarcode wrap
 * their value in its own adapter and pass the asset id and busy indicator through, with a
 * validator that has no property type.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Dalrenix.Mobile.Xam.UiComponents.Properties
{
    class PropertyInputModelFactory
    {
        public delegate Task StatusHistoryDelegate();

        #region Static methods

        public static AbstractEntityViewModel<MobilePropertyType> Create(MobilePropertyType propertyType)
        {
            // The adapter and validator are built before any branch, so they are created even when
            // the method ends up returning null.
            var adapter = new PropertyTypeAdapter(propertyType);
            var validator = new PropertyValidator(propertyType);

            // Choice lists are checked before the data type, so DataType may be null only when
            // ValidValues is set.
            if (propertyType.HasValidValues)
            {
                // For example, a property that has both ValidValues and the Integer data type gets
                // this drop-down row, not an integer row.
                return (new ValidValuesEntityViewModel<MobilePropertyType>(adapter, propertyType.ValidValues, validator));
            }

            // Throws if DataType is null on a property without valid values.
            var dataTypeId = propertyType.DataType.DataTypeId;

            // Each Equals call is made on the known constant id, so a dataTypeId of null falls
            // through every branch to the null return.
            if (DataType.BooleanTypeId.Equals(dataTypeId))
            {
                return (new BooleanEntityViewModel<MobilePropertyType>(adapter, validator));
            }
            else if (DataType.IntegerTypeId.Equals(dataTypeId))
            {
                return (new IntegerEntityViewModel<MobilePropertyType>(adapter, validator));
            }
            else if (DataType.DecimalTypeId.Equals(dataTypeId))
            {
                return (new DecimalEntityViewModel<MobilePropertyType>(adapter, validator));
            }
            else if (DataType.TextTypeId.Equals(dataTypeId))
            {
                return (new StringEntityViewModel<MobilePropertyType>(adapter, validator));
            }
            else if (DataType.DateTypeId.Equals(dataTypeId))
            {
                return (new DateEntityViewModel<MobilePropertyType>(adapter, validator));
            }
            else if (DataType.DateTimeTypeId.Equals(dataTypeId))
            {
                return (new DateTimeEntityViewModel<MobilePropertyType>(adapter, validator));
            }

            // Unknown data types produce no row; callers must handle null.
            return (null);
        }

        public static AbstractEntityViewModel<GeoCoordinate> CreateLocation(string wellKnownText, Guid assetId, BusyIndicator busyIndicator)
        {
            // The validator gets no property type, since a location has none of its own.
            return (new GeoCoordinateEntityViewModel(new WellKnownTextAdapter(wellKnownText), assetId, new PropertyValidator(null), busyIndicator));
        }

        /// <summary>
        /// Returns the concrete barcode type rather than the abstract base, so callers can reach
        /// its own members directly.
        /// </summary>
        public static BarcodeEntityViewModel CreateBarcode(Barcode barcode, Guid assetId, BusyIndicator busyIndicator)
        {
            return (new BarcodeEntityViewModel(new BarcodeAdapter(barcode), assetId, new PropertyValidator(null), busyIndicator));
        }

        #endregion


    }
}
