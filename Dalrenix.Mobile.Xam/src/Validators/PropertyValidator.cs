/*
 * Validates raw text for one property type against the MobilePropertyType given to the
 * constructor, and also checks a location written as well-known text and a barcode. No method
 * rejects a value for being missing, and there is no accumulator check. The integer and decimal
 * checks skip parsing only for null, so an empty string reaches the parser and its outcome decides
 * the result. Location text is parsed into a GeoCoordinate and range-checked, and a barcode must
 * carry both a code and a format. Each method returns false with a message at the first failed
 * rule; otherwise it returns true with a null message.
 */
namespace Dalrenix.Mobile.Xam.Validators
{
	using Dalrenix.Contract.Xam;
	using Dalrenix.Contract.Xam.Mobile;
	using Dalrenix.Mobile.Xam.Utilities;
	using System;

	internal class PropertyValidator : EntityValidatorAdapter
	{
		#region Member Variables

		/// <summary>
		/// These are the inclusive coordinate limits used by ValidateWellKnownText. Latitude is
		/// held to -85 to 85, and longitude to -180 to 180.
		/// </summary>
		private const decimal _minLatitude = -85m;
		private const decimal _maxLatitude = 85m;
		private const decimal _minLongitude = -180m;
		private const decimal _maxLongitude = 180m;

		/// <summary>
		/// Holds the property definition whose Name, bounds and ValidValues drive the checks. It is
		/// set only in the constructor.
		/// </summary>
		private MobilePropertyType _propertyType;

		#endregion

		public PropertyValidator(MobilePropertyType propertyType)
		{
			_propertyType = propertyType;
		}

		public override bool ValidateBool(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
			}
			else
			{
				// An empty value skips parsing and passes. Non-empty text that BooleanUtil.Parse
				// cannot map is rejected.
				bool? value = BooleanUtil.Parse(curValue);
				if (value == null)
				{
					errorMessage = _propertyType.Name + " is not a valid yes or no option.";
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateValidValue(string curValue, out string errorMessage)
		{
			if (!string.IsNullOrEmpty(curValue))
			{
				// Membership is tested with ValidValues.Contains on the raw text.
				if (!_propertyType.ValidValues.Contains(curValue))
				{
					errorMessage = "The value " + curValue + " is not a valid option for " + _propertyType.Name;
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateString(string curValue, out string errorMessage)
		{
			if (!string.IsNullOrEmpty(curValue))
			{
				// Length limits are inclusive, and the minimum is tested first.
				if (curValue.Length < _propertyType.MinLength)
				{
					errorMessage = string.Format("{0} must be at least {1} characters.", _propertyType.Name, _propertyType.MinLength);
					return false;
				}
				if (curValue.Length > _propertyType.MaxLength)
				{
					errorMessage = string.Format("{0} cannot be more than {1} characters.", _propertyType.Name, _propertyType.MaxLength);
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateInteger(string curValue, out string errorMessage)
		{
			// Only null skips parsing here. An empty string is handed to IntegerUtil.Parse, unlike
			// ValidateDate and ValidateDateTime, which also let an empty string pass.
			if (curValue == null)
			{
				errorMessage = null;
				return true;
			}

			int? value;
			try
			{
				value = IntegerUtil.Parse(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _propertyType.Name + " is not a valid integer number.";
				return false;
			}
			catch (OverflowException)
			{
				errorMessage = _propertyType.Name + " is too large.";
				return false;
			}

			// The bounds are optional and inclusive. For example, a MinValue of 1 rejects 0 and
			// accepts 1.
			if (_propertyType.MinValue.HasValue && _propertyType.MinValue > value)
			{
				errorMessage = _propertyType.Name + " must be at least " + _propertyType.MinValue + ".";
				return false;
			}
			if (_propertyType.MaxValue.HasValue && _propertyType.MaxValue < value)
			{
				errorMessage = _propertyType.Name + " cannot be greater than " + _propertyType.MaxValue + ".";
				return false;
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateDecimal(string curValue, out string errorMessage)
		{
			if (curValue == null)
			{
				errorMessage = null;
				return true;
			}

			decimal? value;
			try
			{
				// As in ValidateInteger, only null skips this parse, and each exception type maps
				// to its own message.
				value = DecimalUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _propertyType.Name + " is not a valid decimal number.";
				return false;
			}
			catch (OverflowException)
			{
				errorMessage = _propertyType.Name + " is too large.";
				return false;
			}

			if (_propertyType.MinValue.HasValue && _propertyType.MinValue > value)
			{
				errorMessage = _propertyType.Name + " must be at least " + _propertyType.MinValue + ".";
				return false;
			}
			if (_propertyType.MaxValue.HasValue && _propertyType.MaxValue < value)
			{
				errorMessage = _propertyType.Name + " cannot be greater than " + _propertyType.MaxValue + ".";
				return false;
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateDate(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				errorMessage = null;
				return true;
			}

			try
			{
				// This is a format-only check. The parsed date is discarded.
				DateUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _propertyType.Name + " is not in the correct date format.";
				return false;
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateDateTime(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				errorMessage = null;
				return true;
			}

			try
			{
				DateTimeUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _propertyType.Name + " is not in the correct date and time format.";
				return false;
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateWellKnownText(string wellKnownText, out string errorMessage)
		{
			if (!string.IsNullOrEmpty(wellKnownText))
			{
				GeoCoordinate geoCoordinate;
				// Both parse exceptions set the coordinate to null. Every unparseable text, like a
				// null returned by the parser, therefore yields the same message below.
				try
				{
					geoCoordinate = GeoCoordinateUtil.ParseFromUi(wellKnownText);
				}
				catch (FormatException)
				{
					geoCoordinate = null;
				}
				catch (OverflowException)
				{
					geoCoordinate = null;
				}

				if (geoCoordinate == null)
				{
					errorMessage = "The Asset location must be valid geographic location coordinates.";
					return false;
				}
				// The bounds are inclusive and latitude is checked first. A latitude of 85 passes
				// and 85.5 fails with the greater-than message. A point outside both ranges
				// reports only its latitude.
				if (geoCoordinate.Latitude < _minLatitude)
				{
					errorMessage = "The asset's latitude cannot be less than " + _minLatitude.ToString() + " °N.";
					return false;
				}
				if (geoCoordinate.Latitude > _maxLatitude)
				{
					errorMessage = "The asset's latitude cannot be greater than " + _maxLatitude.ToString() + " °N.";
					return false;
				}
				if (geoCoordinate.Longitude < _minLongitude)
				{
					errorMessage = "The asset's longitude cannot be less than " + _minLongitude.ToString() + " °E.";
					return false;
				}
				if (geoCoordinate.Longitude > _maxLongitude)
				{
					errorMessage = "The asset's longitude cannot be greater than " + _maxLongitude.ToString() + " °E.";
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		/// <summary>
		/// A null barcode passes. A barcode that is present needs a non-empty Code, checked before
		/// Format, so a barcode missing both reports the value message.
		/// </summary>
		public override bool ValidateBarcode(Barcode barcode, out string errorMessage)
		{
			if (barcode != null)
			{
				if (string.IsNullOrEmpty(barcode.Code))
				{
					errorMessage = "Please specify a value for the asset's barcode.";
					return false;
				}

				if (!barcode.Format.HasValue)
				{
					errorMessage = "Please specify a format for the asset's barcode.";
					return false;
				}
			}

			errorMessage = null;
			return true;
		}
	}
}
