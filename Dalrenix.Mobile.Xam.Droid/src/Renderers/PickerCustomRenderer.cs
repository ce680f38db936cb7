/*
 * Android renderer registered for every Xamarin.Forms Picker, and base of ExtendedPickerRenderer:
 * once the base creates the native control it mirrors IsEnabled onto it and sets fixed pixel
 * padding.
 */
using System.Linq;

using Android.Content;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Dalrenix.Mobile.Xam.Droid.Renderers;

[assembly: ExportRenderer(typeof(Picker), typeof(PickerCustomRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    internal class PickerCustomRenderer : PickerRenderer
    {
        public PickerCustomRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            // Base first: it creates Control, which both helpers then change.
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
            if (Control != null)
                Control.SetPadding(6, 3, 6, 20); // 20 pixel padding at the bottom to separate Picker from list view element
        }
    }
}
