/*
 * Provides validators for settings entries, built on EntityValidatorAdapter and overriding only
 * the checks each kind of setting needs. The drop-down validator accepts every yes/no and choice
 * value. The two integer validators parse with IntegerUtil and turn format and overflow exceptions
 * into messages that name the setting. They then apply range rules: a positive count with an
 * optional upper bound, or a percentage from 0 to 100.
 */
using System;
using Dalrenix.Mobile.Xam.Utilities;

namespace Dalrenix.Mobile.Xam.Validators
{
    static class SettingsValidators
    {
        /// <summary>
        /// Both overrides accept any text, including null or empty, and always leave errorMessage
        /// null.
        /// </summary>
        public class DropDownSettingValidator : EntityValidatorAdapter
        {
            public override bool ValidateBool(string curValue, out string errorMessage)
            {
                errorMessage = null;
                return true;
            }
            public override bool ValidateValidValue(string curValue, out string errorMessage)
            {
                errorMessage = null;
                return true;
            }
        }

        public class PositiveIntegerSettingValidator : EntityValidatorAdapter
        {
            private readonly string _settingName;
            private readonly int? _maxValue;
            /// <summary>
            /// settingName appears in every error message. maxValue, when given, is an inclusive
            /// upper bound.
            /// </summary>
            public PositiveIntegerSettingValidator(string settingName, int? maxValue = null)
            {
                _settingName = settingName;
                _maxValue = maxValue;
            }

            /// <summary>
            /// Empty text fails before parsing. For example, with maxValue 10, "0" fails as not
            /// greater than zero, "10" passes, "11" fails, and "abc" fails as not a valid integer.
            /// </summary>
            public override bool ValidateInteger(string curValue, out string errorMessage)
            {
                if (string.IsNullOrEmpty(curValue))
                {
                    errorMessage = "Please enter a value for " + _settingName;
                    return false;
                }

                int? newValue;
                try
                {
                    newValue = IntegerUtil.Parse(curValue);
                }
                catch (FormatException)
                {
                    errorMessage = _settingName + " is not a valid integer number.";
                    return false;
                }
                catch (OverflowException)
                {
                    errorMessage = _settingName + " is too large.";
                    return false;
                }

                if (newValue <= 0)
                {
                    errorMessage = _settingName + " must be greater than zero.";
                    return false;
                }

                // The bound is inclusive, so a value equal to maxValue passes.
                if (_maxValue.HasValue && _maxValue < newValue)
                {
                    errorMessage = _settingName + " cannot be greater than " + _maxValue + ".";
                    return false;
                }

                errorMessage = null;
                return true;
            }
        }

        /// <summary>
        /// Accepts whole numbers from 0 through 100 inclusive. Unlike the positive-integer
        /// validator, zero is allowed.
        /// </summary>
        public class PercentageSettingValidator : EntityValidatorAdapter
        {
            private readonly string _settingName;
            public PercentageSettingValidator(string settingName)
            {
                _settingName = settingName;
            }
            /// <summary>
            /// For example, "0" and "100" pass, while "101" and "-1" fail. A value too large for
            /// int gets the same "cannot be more than 100" message as 101.
            /// </summary>
            public override bool ValidateInteger(string curValue, out string errorMessage)
            {
                if (string.IsNullOrEmpty(curValue))
                {
                    errorMessage = "Please enter a value for " + _settingName;
                    return false;
                }

                int? newValue;
                try
                {
                    newValue = IntegerUtil.Parse(curValue);
                }
                catch (FormatException)
                {
                    errorMessage = _settingName + " is not a valid percentage number.";
                    return false;
                }
                catch (OverflowException)
                {
                    errorMessage = _settingName + " cannot be more than 100.";
                    return false;
                }

                if (newValue < 0)
                {
                    errorMessage = _settingName + " must be at least zero.";
                    return false;
                }

                if (newValue > 100)
                {
                    errorMessage = _settingName + " cannot be more than 100.";
                    return false;
                }

                errorMessage = null;
                return true;
            }
        }
    }
}
