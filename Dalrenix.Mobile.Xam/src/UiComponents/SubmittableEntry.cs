// Entry whose keyboard action key moves focus to the next element or runs DoneCommand;
// the Android head's SubmittableEntryRenderer sets the key from ReturnKeyType and calls EntryActionFired.
using System.Windows.Input;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents
{
    public class SubmittableEntry : Entry
    {
        /// <summary>
        /// The names are Android ImeAction names, which the renderer matches by name.
        /// </summary>
        public enum ReturnKeyTypes
        {
            Done,
            Next
        }

        public static readonly BindableProperty ReturnKeyTypeProperty = BindableProperty.Create(
            nameof(ReturnKeyType), typeof (ReturnKeyTypes), typeof (SubmittableEntry), ReturnKeyTypes.Done);

        public ReturnKeyTypes ReturnKeyType
        {
            get => (ReturnKeyTypes) GetValue(ReturnKeyTypeProperty);
            set => SetValue(ReturnKeyTypeProperty, value);
        }

        /// <summary>
        /// The element focused when the action key is pressed.
        /// </summary>
        public VisualElement Next { get; set; }

        /// <summary>
        /// Run with the entry's text when the action key is pressed and no Next is set.
        /// </summary>
        public ICommand DoneCommand { get; set; }

        public void EntryActionFired()
        {
            if (Next != null)
            {
                Next.Focus();
            }
            else
            {
                DoneCommand?.Execute(Text);
            }
        }
    }
}
