/*
 * Validates text entered for a task field against that field's definition: whether it is required,
 * its allowed values, its maximum length and its numeric bounds. Each value override lets null or
 * empty text pass unless the field is required, then checks the text with the matching utility
 * (BooleanUtil, IntegerUtil, DecimalUtil, DateTimeUtil) or against the field's limits. Parse
 * exceptions become messages that name the field. Every false return sets errorMessage, and every
 * true return leaves it null.
 */
using System;
using System.Linq;
using Dalrenix.Mobile.Xam.UiComponents.Tasks;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Validators
{
    class TaskFieldValidator : EntityValidatorAdapter
    {
        private TaskField _taskField;

        public TaskFieldValidator(TaskField taskField)
        {
            _taskField = taskField;
        }

        /// <summary>
        /// After the empty check, only text that BooleanUtil maps to true or false passes. For
        /// example, "YES" passes and "y" fails.
        /// </summary>
        public override bool ValidateBool(string curValue, out string errorMessage)
        {
            if (string.IsNullOrEmpty(curValue))
            {
                if (_taskField.IsRequired)
                {
                    errorMessage = _taskField.Name + " is required.";
                    return false;
                }

                errorMessage = null;
                return true;
            }
            else if (BooleanUtil.Parse(curValue) == null)
            {
                errorMessage = _taskField.Name + " is not a valid yes or no option.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// For an optional field, empty text passes without consulting ValidValues, so the empty
        /// string does not need to be one of the options. Non-empty text must be found by
        /// ValidValues.Contains.
        /// </summary>
        public override bool ValidateValidValue(string curValue, out string errorMessage)
        {
            if (string.IsNullOrEmpty(curValue))
            {
                if (_taskField.IsRequired)
                {
                    errorMessage = _taskField.Name + " is required.";
                    return false;
                }
            }
            else if (!_taskField.ValidValues.Contains(curValue))
            {
                errorMessage = "The value " + curValue + " is not a valid option for " + _taskField.Name + ".";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// The length is measured with string.Length and the limit is inclusive. For example, with
        /// MaxLength 5, "abcde" passes and "abcdef" fails. A null MaxLength means no limit.
        /// </summary>
        public override bool ValidateString(string curValue, out string errorMessage)
        {
            if (string.IsNullOrEmpty(curValue))
            {
                if (_taskField.IsRequired)
                {
                    errorMessage = _taskField.Name + " is required.";
                    return false;
                }
            }
            else if (_taskField.MaxLength != null && curValue.Length > _taskField.MaxLength)
            {
                errorMessage = string.Format("{0} cannot be more than {1} characters.", _taskField.Name, _taskField.MaxLength);
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Both bounds are inclusive and either may be null. For example, with MinValue 1 and
        /// MaxValue 10, "0" fails, "1" and "10" pass, and "11" fails.
        /// </summary>
        public override bool ValidateInteger(string curValue, out string errorMessage)
        {
            if (string.IsNullOrEmpty(curValue))
            {
                if (_taskField.IsRequired)
                {
                    errorMessage = _taskField.Name + " is required.";
                    return false;
                }

                errorMessage = null;
                return true;
            }

            int? newValue;
            try
            {
                newValue = IntegerUtil.Parse(curValue);
            }
            catch (FormatException)
            {
                errorMessage = _taskField.Name + " is not a valid integer number.";
                return false;
            }
            catch (OverflowException)
            {
                errorMessage = _taskField.Name + " is too large.";
                return false;
            }

            if (_taskField.MinValue != null && _taskField.MinValue > newValue)
            {
                errorMessage = _taskField.Name + " must be at least " + _taskField.MinValue + ".";
                return false;
            }

            if (_taskField.MaxValue != null && _taskField.MaxValue < newValue)
            {
                errorMessage = _taskField.Name + " cannot be greater than " + _taskField.MaxValue + ".";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Follows the same steps as ValidateInteger but parses with DecimalUtil.ParseFromUi, so
        /// fractional values are checked against the same MinValue and MaxValue. For example, with
        /// MaxValue 10, a value of 10.5 fails.
        /// </summary>
        public override bool ValidateDecimal(string curValue, out string errorMessage)
        {
            if (string.IsNullOrEmpty(curValue))
            {
                if (_taskField.IsRequired)
                {
                    errorMessage = _taskField.Name + " is required.";
                    return false;
                }

                errorMessage = null;
                return true;
            }

            decimal? newValue;
            try
            {
                newValue = DecimalUtil.ParseFromUi(curValue);
            }
            catch (FormatException)
            {
                errorMessage = _taskField.Name + " is not a valid decimal number.";
                return false;
            }
            catch (OverflowException)
            {
                errorMessage = _taskField.Name + " is too large.";
                return false;
            }

            if (_taskField.MinValue != null && _taskField.MinValue > newValue)
            {
                errorMessage = _taskField.Name + " must be at least " + _taskField.MinValue + ".";
                return false;
            }

            if (_taskField.MaxValue != null && _taskField.MaxValue < newValue)
            {
                errorMessage = _taskField.Name + " cannot be greater than " + _taskField.MaxValue + ".";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Only the format is checked. DateTimeUtil.ParseFromUi throws FormatException for text it
        /// cannot parse, and the parsed value is discarded, so no range is applied.
        /// </summary>
        public override bool ValidateDateTime(string curValue, out string errorMessage)
        {
            if (string.IsNullOrEmpty(curValue))
            {
                if (_taskField.IsRequired)
                {
                    errorMessage = _taskField.Name + " is required.";
                    return false;
                }

                errorMessage = null;
                return true;
            }

            try
            {
                DateTimeUtil.ParseFromUi(curValue);
            }
            catch (FormatException)
            {
                errorMessage = _taskField.Name + " is not in the correct date and time format.";
                return false;
            }

            errorMessage = null;
            return true;

        }

        /// <summary>
        /// Whether the field is required is not checked here, so an empty name with no content
        /// passes. A name without content, or content without a name, fails. A null field Name
        /// falls back to "Attachments" in the message.
        /// </summary>
        public override bool ValidateAttachment(string fileName, bool hasContent, out string errorMessage)
        {
            var fileNameEmpty = string.IsNullOrEmpty(fileName);
            if (!fileNameEmpty && !hasContent)
            {
                errorMessage = (_taskField.Name ?? "Attachments") + " must include a file.";
                return false;
            }
            else if (hasContent && fileNameEmpty)
            {
                errorMessage = (_taskField.Name ?? "Attachments") + " must have a name.";
                return false;
            }

            errorMessage = null;
            return true;
        }
    }
}
