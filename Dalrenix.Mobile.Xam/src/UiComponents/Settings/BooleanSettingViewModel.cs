/*
 * Shows a yes/no setting as a picker row with a word-wrapped prompt and a fixed 160-wide value
 * column, and reads the choice back from the picker's index.
 */
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using static Dalrenix.Mobile.Xam.Validators.SettingsValidators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Settings
{
    class BooleanSettingViewModel : BooleanEntityViewModel<bool>
    {
        public BooleanSettingViewModel(SettingAdapter<bool> adapter) : base(adapter, new DropDownSettingValidator(), new ColumnWidthDefinition(ColumnWidthMode.FixedValueWidth, 160))
        {
            _promptLabel.LineBreakMode = LineBreakMode.WordWrap;
        }

        /// <summary>
        /// Reads the picker's current selection, not the value the adapter was created with.
        /// </summary>
        public bool CurrentBoolValue
        {
            get
            {
                // Index 0 is Yes and anything else, including no selection (-1), reads as false.
                return (_picker.SelectedIndex == YesItemIndex ? true : false);
            }
        }
    }
}
