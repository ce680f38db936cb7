/*
 * Validates raw text for one measurement type against the rules on the MobileMeasurementType given
 * to the constructor, with one override per value kind. Unlike the form field checks, no method
 * here rejects a null or empty value: empty input passes in every method. Non-empty text is parsed
 * where needed and checked against length or value bounds, allowed values and, for accumulators,
 * the previous value. Each method returns false with a message built from the type's Name at the
 * first failed rule; otherwise it returns true with a null message.
 */
namespace Dalrenix.Mobile.Xam.Validators
{
	using Dalrenix.Contract.Xam;
	using Dalrenix.Contract.Xam.Mobile;
	using Dalrenix.Mobile.Xam.Utilities;
	using System;

	internal class MeasurementValidator : EntityValidatorAdapter
	{
		/// <summary>
		/// Holds the measurement definition read by every check. It is assigned once, in the
		/// constructor.
		/// </summary>
		private readonly MobileMeasurementType _measurementType;

		public MeasurementValidator(MobileMeasurementType measurementType)
		{
			_measurementType = measurementType;
		}

		public override bool ValidateBool(string curValue, out string errorMessage)
		{
			// An empty value falls through to the success return. Only non-empty text is parsed.
			if (curValue == null || curValue == "")
			{
			}
			else
			{
				bool? value = BooleanUtil.Parse(curValue);
				if (value == null)
				{
					errorMessage = _measurementType.Name + " is not a valid yes or no option.";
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
				// Membership is tested with ValidValues.Contains on the raw text. This message has
				// no closing period, unlike the form field version.
				if (!_measurementType.ValidValues.Contains(curValue))
				{
					errorMessage = "The value " + curValue + " is not a valid option for " + _measurementType.Name;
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
				// Length limits are inclusive, and the minimum is tested first. For example, a
				// MinLength of 2 rejects "a" but accepts "ab".
				if (curValue.Length < _measurementType.MinLength)
				{
					errorMessage = string.Format("{0} must be at least {1} characters.", _measurementType.Name, _measurementType.MinLength);
					return false;
				}
				if (curValue.Length > _measurementType.MaxLength)
				{
					errorMessage = string.Format("{0} cannot be more than {1} characters.", _measurementType.Name, _measurementType.MaxLength);
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateInteger(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				errorMessage = null;
				return true;
			}

			int? value;
			try
			{
				// A FormatException and an OverflowException produce distinct messages. The bounds
				// are checked only after a successful parse, only when set, and inclusively.
				value = IntegerUtil.Parse(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _measurementType.Name + " is not a valid integer number.";
				return false;
			}
			catch (OverflowException)
			{
				errorMessage = _measurementType.Name + " is too large.";
				return false;
			}

			if (_measurementType.MinValue.HasValue && _measurementType.MinValue > value)
			{
				errorMessage = _measurementType.Name + " must be at least " + _measurementType.MinValue + ".";
				return false;
			}
			if (_measurementType.MaxValue.HasValue && _measurementType.MaxValue < value)
			{
				errorMessage = _measurementType.Name + " cannot be greater than " + _measurementType.MaxValue + ".";
				return false;
			}
			if (_measurementType.IsAccumulator)
			{
				// A missing or unparseable previous value skips the check. Otherwise equal values
				// pass: with a previous value of 50, an entry of 50 passes and 49 fails. This
				// message does not quote the previous value or a unit.
				if (DecimalUtil.TryParseFromUi(_measurementType.PreviousValue?.ValueText, out decimal previousValue))
				{
					if (value < previousValue)
					{
						errorMessage = _measurementType.Name + " must greater than or equal to the previous value.";
						return false;
					}
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateDecimal(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				errorMessage = null;
				return true;
			}

			decimal? value;
			try
			{
				// Mirrors ValidateInteger, but parses with DecimalUtil.ParseFromUi.
				value = DecimalUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _measurementType.Name + " is not a valid decimal number.";
				return false;
			}
			catch (OverflowException)
			{
				errorMessage = _measurementType.Name + " is too large.";
				return false;
			}

			if (_measurementType.MinValue.HasValue && _measurementType.MinValue > value)
			{
				errorMessage = _measurementType.Name + " must be at least " + _measurementType.MinValue + ".";
				return false;
			}
			if (_measurementType.MaxValue.HasValue && _measurementType.MaxValue < value)
			{
				errorMessage = _measurementType.Name + " cannot be greater than " + _measurementType.MaxValue + ".";
				return false;
			}
			if (_measurementType.IsAccumulator)
			{
				if (DecimalUtil.TryParseFromUi(_measurementType.PreviousValue?.ValueText, out decimal previousValue))
				{
					if (value < previousValue)
					{
						errorMessage = _measurementType.Name + " must greater than or equal to the previous value.";
						return false;
					}
				}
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
				// This is a format-only check. The parsed date is discarded, and only a
				// FormatException leads to false.
				DateUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _measurementType.Name + " is not in the correct date format.";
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
				// Only a FormatException is caught. The parsed date and time is discarded.
				DateTimeUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _measurementType.Name + " is not in the correct date and time format.";
				return false;
			}

			errorMessage = null;
			return true;
		}
	}
}
