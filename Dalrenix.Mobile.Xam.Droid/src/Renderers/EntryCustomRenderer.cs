using System;
using System.Linq;

using Android.Content;
using Android.Runtime;
using Android.Text.Method;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Renderers;

[assembly: ExportRenderer(typeof(Entry), typeof(EntryCustomRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    /// <summary>
    /// Default renderer for every Entry. SubmittableEntryRenderer derives from it, so numeric input
    /// and padding apply there too.
    /// </summary>
    internal class EntryCustomRenderer : EntryRenderer
    {
        public EntryCustomRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (global::Xamarin.Forms.Keyboard.Numeric.Equals(e.NewElement?.Keyboard))
            {
                var control = Control;
                // Both '.' and ',' are accepted so decimals can be typed in comma-decimal locales;
                // '-' allows negative numbers.
                control.KeyListener = DigitsKeyListener.GetInstance("0123456789.,-");
                // Signed and decimal flags make the soft keyboard offer the minus sign and decimal
                // separator. Set raw, as the InputType setter would replace the key listener above.
                control.SetRawInputType(Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.ClassNumber);
            }

            UpdateIsEnabled();
            SetPadding();
        }

        private void UpdateIsEnabled()
        {
            if (Control != null)
                Control.Enabled = Element.IsEnabled;
        }

        private void SetPadding()
        {
            if (Control != null)
                Control.SetPadding(6, 3, 6, 20); // 20 pixel padding at the bottom to separate Entry from list view element
        }
    }
}
