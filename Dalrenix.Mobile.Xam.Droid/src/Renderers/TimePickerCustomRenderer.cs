/*
 * Android renderer for every Xamarin.Forms TimePicker that writes the shown text itself from the
 * element's Time and Format, and mirrors IsEnabled and sets pixel padding as the other custom
 * renderers do.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Renderers;

[assembly: ExportRenderer(typeof(TimePicker), typeof(TimePickerCustomRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    internal class TimePickerCustomRenderer : TimePickerRenderer
    {
        public TimePickerCustomRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<TimePicker> e)
        {
            base.OnElementChanged(e);

            UpdateText();
            UpdateIsEnabled();
            SetPadding();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Time and Format changes stop here and never reach the base renderer, so the text
            // comes only from UpdateText.
            if (e.PropertyName == TimePicker.TimeProperty.PropertyName || e.PropertyName == TimePicker.FormatProperty.PropertyName)
            {
                UpdateText();
                return;
            }

            base.OnElementPropertyChanged(sender, e);
        }

        private void UpdateText()
        {
            // Time is a TimeSpan, so it is added to midnight today to get a formattable DateTime;
            // e.g. 14:30 with format "HH:mm" gives "14:30".
            Control.Text = (DateTime.Today + Element.Time).ToString(Element.Format);
        }

        private void UpdateIsEnabled()
        {
            if (Control != null)
                Control.Enabled = Element.IsEnabled;
        }

        private void SetPadding()
        {
            if (Control != null)
                Control.SetPadding(6, 3, 6, 20); // 20 pixel padding at the bottom to separate TimePicker from list view element
        }
    }
}
