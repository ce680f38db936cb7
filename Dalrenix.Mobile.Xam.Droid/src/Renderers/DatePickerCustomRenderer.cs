/*
 * Android renderer registered for every Xamarin.Forms DatePicker: after the base renderer creates
 * the native control, it copies the element's IsEnabled onto it and applies fixed padding.
 */
using System.Linq;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Renderers;

[assembly: ExportRenderer(typeof(DatePicker), typeof(DatePickerCustomRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    internal class DatePickerCustomRenderer : DatePickerRenderer
    {
        public DatePickerCustomRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
        {
            base.OnElementChanged(e);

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
            // Arguments are left, top, right and bottom in raw pixels, so the visible spacing
            // shrinks on denser screens.
            if (Control != null)
                Control.SetPadding(6, 3, 6, 20); // 20 pixel padding at the bottom to separate Entry from list view element
        }
    }
}
