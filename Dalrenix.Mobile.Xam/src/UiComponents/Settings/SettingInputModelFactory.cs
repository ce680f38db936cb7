/*
 * Static helpers that build one settings row each. Every helper wraps the name and value in a
 * SettingAdapter and pairs it with a view model. Where the helper needs one, it also adds a
 * validator from SettingsValidators.
 */
using static Dalrenix.Mobile.Xam.Validators.SettingsValidators;
using System.Collections.Generic;

namespace Dalrenix.Mobile.Xam.UiComponents.Settings
{
    class SettingInputModelFactory
    {
        #region Static methods

        public static BooleanSettingViewModel CreateBooleanSettingInputModel(string name, bool value)
        {
            // The entity keeps the raw bool, while the row displays "Yes" for true and "No" for
            // false.
            var entityAdapter = new SettingAdapter<bool>(name, value, (value == true ? "Yes" : "No"));
            return (new BooleanSettingViewModel(entityAdapter));
        }

        public static IntegerSettingViewModel CreatePositiveIntegerSettingInputModel(string name, int value, int? maxValue = null)
        {
            var entityAdapter = new SettingAdapter<int>(name, value);
            // maxValue goes straight to the validator; when the caller omits it, the validator
            // receives null.
            var validator = new PositiveIntegerSettingValidator(name, maxValue);
            return (new IntegerSettingViewModel(entityAdapter, validator));
        }

        public static IntegerSettingViewModel CreatePercentageSettingInputModel(string name, int value)
        {
            // Percentages reuse the integer view model and differ only in the validator attached.
            var entityAdapter = new SettingAdapter<int>(name, value);
            var validator = new PercentageSettingValidator(name);
            return (new IntegerSettingViewModel(entityAdapter, validator));
        }

        public static ValidValuesSettingViewModel CreateValidValuesSettingInputModel(string name, string value, List<string> validValues)
        {
            // No validator is passed here, because ValidValuesSettingViewModel always supplies its
            // own DropDownSettingValidator.
            return (new ValidValuesSettingViewModel(new SettingAdapter<string>(name, value), validValues));
        }

        #endregion
    }
}
