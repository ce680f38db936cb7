/*
 * Integer setting row with a fixed 160-unit value column and a word-wrapping prompt label, so long
 * setting names can run over several lines.
 */
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Settings
{
    class IntegerSettingViewModel : IntegerEntityViewModel<int>
    {
        public IntegerSettingViewModel(SettingAdapter<int> adapter, IEntityValidator validator) : base(adapter, validator, new ColumnWidthDefinition(ColumnWidthMode.FixedValueWidth, 160))
        {
            _promptLabel.LineBreakMode = LineBreakMode.WordWrap;
        }

        public int CurrentIntValue
        {
            get
            {
                int retVal;

                // Entry text that does not parse as an int reads as 0; examples are an empty box,
                // "abc", or a number beyond int range.
                if(int.TryParse(_entry.Text, out retVal))
                {
                    return (retVal);
                }
                return (0);
            }
        }
    }
}
