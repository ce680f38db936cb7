/*
 * A Picker subclass with a bindable TextAlignment property that defaults to Start. This class only
 * stores and returns the value through GetValue and SetValue; nothing here applies it to the
 * control's text.
 */
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    /// <summary>
    /// Picker extension with a bindable text alignment.
    /// </summary>
    public class ExtendedPicker : Picker
    {
        public static readonly BindableProperty TextAlignmentProperty = BindableProperty.Create(
            nameof(TextAlignment), typeof (TextAlignment), typeof (ExtendedPicker), TextAlignment.Start);

        public TextAlignment TextAlignment
        {
            get => (TextAlignment) GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }
    }
}
