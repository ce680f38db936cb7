/*
 * Checks raw text entered for one form field against the rules carried by the MobileFormTypeField
 * given to the constructor, with one override per value kind. Every method returns true with a
 * null message on success, or false with a message built from the field's Name, and the first rule
 * that fails decides that message. An empty value fails only when the field is required; otherwise
 * it passes without further checks. Numeric values are parsed, then checked against optional
 * bounds and, for accumulator fields, against the field's previous value.
 */
namespace Dalrenix.Mobile.Xam.Validators
{
	using Dalrenix.Contract.Xam;
	using Dalrenix.Contract.Xam.Mobile;
	using Dalrenix.Mobile.Xam.Utilities;
	using System;

	internal class FormFieldValidator : EntityValidatorAdapter
	{
		public const string RequiredMessage = "is required";

		/// <summary>
		/// Holds the field definition whose IsRequired, Name, bounds, ValidValues, Unit and
		/// PreviousValue drive every check. It is set only in the constructor.
		/// </summary>
		private MobileFormTypeField _formTypeField;

		public FormFieldValidator(MobileFormTypeField formTypeField)
		{
			_formTypeField = formTypeField;
		}

		public override bool ValidateBool(string curValue, out string errorMessage)
		{
			if (string.IsNullOrEmpty(curValue))
			{
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}
			}
			else
			{
				// A non-empty value that BooleanUtil.Parse cannot map to yes or no comes back as
				// null and is rejected.
				bool? value = BooleanUtil.Parse(curValue);
				if (value == null)
				{
					errorMessage = _formTypeField.Name + " is not a valid yes or no option.";
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateValidValue(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}
			}
			else
			{
				// Membership is decided by ValidValues.Contains on the raw text, so the entered
				// text must match an entry as that collection compares it.
				if (!_formTypeField.ValidValues.Contains(curValue))
				{
					errorMessage = "The value " + curValue + " is not a valid option for " + _formTypeField.Name + ".";
					return false;
				}
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateString(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}
			}
			else
			{
				// Both length limits are inclusive, and the minimum is tested first. With
				// MinLength 3 and MaxLength 10, "ab" (2) fails the minimum, "abc" and any
				// 10-character value pass, and 11 characters fail the maximum.
				if (curValue.Length < _formTypeField.MinLength)
				{
					errorMessage = string.Format("{0} must be at least {1} characters.", _formTypeField.Name, _formTypeField.MinLength);
					return false;
				}
				if (curValue.Length > _formTypeField.MaxLength)
				{
					errorMessage = string.Format("{0} cannot be more than {1} characters.", _formTypeField.Name, _formTypeField.MaxLength);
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
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}

				// An empty optional value returns here, before parsing, so the bound and
				// accumulator checks never see it.
				errorMessage = null;
				return true;
			}

			int? value;
			// Parse failures are told apart by exception type. A FormatException means the text is
			// not an integer, and an OverflowException means the number is outside the integer
			// range.
			try
			{
				value = IntegerUtil.Parse(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _formTypeField.Name + " is not a valid integer number.";
				return false;
			}
			catch (OverflowException)
			{
				errorMessage = _formTypeField.Name + " is too large.";
				return false;
			}

			// Each bound applies only when it is set, and the comparisons are inclusive. With
			// MinValue 0 and MaxValue 100, both 0 and 100 pass, while -1 and 101 fail.
			if (_formTypeField.MinValue.HasValue && _formTypeField.MinValue > value)
			{
				errorMessage = _formTypeField.Name + " must be at least " + _formTypeField.MinValue + ".";
				return false;
			}
			if (_formTypeField.MaxValue.HasValue && _formTypeField.MaxValue < value)
			{
				errorMessage = _formTypeField.Name + " cannot be greater than " + _formTypeField.MaxValue + ".";
				return false;
			}
			if (_formTypeField.IsAccumulator)
			{
				// The previous value is read with the non-throwing TryParseFromUi. When there is
				// no previous value, or its text does not parse, the accumulator check is skipped
				// and the value passes.
				if (DecimalUtil.TryParseFromUi(_formTypeField.PreviousValue?.ValueText, out decimal previousValue))
				{
					// Equal values pass. With a previous value of 120, an entry of 120 passes and
					// 119 fails.
					if (value < previousValue)
					{
						// When a unit code is present, it is appended after a space, giving a
						// message that ends like "previous value 120 kg.".
						string unitCode = _formTypeField?.Unit?.Code == null ? "" : " " + _formTypeField.Unit.Code;
						errorMessage = _formTypeField.Name + " must greater than or equal to the previous value " + _formTypeField.PreviousValue.ValueText + unitCode + ".";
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
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}

				errorMessage = null;
				return true;
			}

			decimal? value;
			try
			{
				// Follows the same parse, bound and accumulator sequence as ValidateInteger, but
				// parses the input with DecimalUtil.ParseFromUi.
				value = DecimalUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _formTypeField.Name + " is not a valid decimal number.";
				return false;
			}
			catch (OverflowException)
			{
				errorMessage = _formTypeField.Name + " is too large.";
				return false;
			}

			if (_formTypeField.MinValue.HasValue && _formTypeField.MinValue > value)
			{
				errorMessage = _formTypeField.Name + " must be at least " + _formTypeField.MinValue + ".";
				return false;
			}
			if (_formTypeField.MaxValue.HasValue && _formTypeField.MaxValue < value)
			{
				errorMessage = _formTypeField.Name + " cannot be greater than " + _formTypeField.MaxValue + ".";
				return false;
			}
			if (_formTypeField.IsAccumulator)
			{
				if (DecimalUtil.TryParseFromUi(_formTypeField.PreviousValue?.ValueText, out decimal previousValue))
				{
					if (value < previousValue)
					{
						string unitCode = _formTypeField?.Unit?.Code == null ? "" : " " + _formTypeField.Unit.Code;
						errorMessage = _formTypeField.Name + " must greater than or equal to the previous value " + _formTypeField.PreviousValue.ValueText + unitCode + ".";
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
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}

				errorMessage = null;
				return true;
			}

			// Only the format is checked here. The parsed date is discarded, and only a
			// FormatException is turned into a false result.
			try
			{
				DateUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _formTypeField.Name + " is not in the correct date format.";
				return false;
			}

			errorMessage = null;
			return true;
		}

		public override bool ValidateDateTime(string curValue, out string errorMessage)
		{
			if (curValue == null || curValue == "")
			{
				if (_formTypeField.IsRequired)
				{
					errorMessage = _formTypeField.Name + " is required.";
					return false;
				}

				errorMessage = null;
				return true;
			}

			try
			{
				// Only the format is checked, as in ValidateDate. The parsed value is discarded.
				DateTimeUtil.ParseFromUi(curValue);
			}
			catch (FormatException)
			{
				errorMessage = _formTypeField.Name + " is not in the correct date and time format.";
				return false;
			}

			errorMessage = null;
			return true;
		}

		/// <summary>
		/// Takes the file name and a flag for whether content is present, and requires the two to
		/// be given together.
		/// </summary>
		public override bool ValidateAttachment(string fileName, bool hasContent, out string errorMessage)
		{
			bool fileNameEntered = !string.IsNullOrEmpty(fileName);

			if (_formTypeField.IsRequired && !hasContent && !fileNameEntered)
			{
				errorMessage = _formTypeField.Name + " is required.";
				return false;
			}

			// A name without content, or content without a name, is rejected even when the field
			// is optional. With neither present, an optional field passes, and a required field
			// was already rejected by the check above.
			if (fileNameEntered && !hasContent)
			{
				errorMessage = _formTypeField.Name + " must include a file.";
				return false;
			}

			if (hasContent && !fileNameEntered)
			{
				errorMessage = _formTypeField.Name + " must have a name.";
				return false;
			}

			errorMessage = null;
			return true;
		}
	}
}
