/*
 * Drop-down setting row that always uses a DropDownSettingValidator and a fixed 160-unit value
 * column, with the prompt wrapping by word so long setting names remain readable.
 */
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using static Dalrenix.Mobile.Xam.Validators.SettingsValidators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Settings
{
    class ValidValuesSettingViewModel : ValidValuesEntityViewModel<string>
    {
        public ValidValuesSettingViewModel(SettingAdapter<string> adapter, System.Collections.Generic.List<string> validValues) : base(adapter, validValues, new DropDownSettingValidator(), new ColumnWidthDefinition(ColumnWidthMode.FixedValueWidth, 160))
        {
            _promptLabel.LineBreakMode = LineBreakMode.WordWrap;
        }
    }
}
