/*
 * Extends PickerCustomRenderer, keeping its enabled-state and padding setup, and maps the
 * element's TextAlignment onto the native control's horizontal gravity each time a new element is
 * attached.
 */
using Android.Content;
using Android.Views;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    class ExtendedPickerRenderer : PickerCustomRenderer
    {
        public ExtendedPickerRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            UpdateAlignment();
        }

        private void UpdateAlignment()
        {
            // The hard cast requires an ExtendedPicker and throws InvalidCastException for any
            // other Picker; Start and any unlisted value fall to Left below.
            var extendedPicker = (Dalrenix.Mobile.Xam.UiComponents.ExtendedPicker)Element;
            if (extendedPicker == null || Control == null) return;

            switch (extendedPicker.TextAlignment)
            {
                case Xamarin.Forms.TextAlignment.Center:
                    Control.Gravity = GravityFlags.CenterHorizontal;
                    break;

                case Xamarin.Forms.TextAlignment.End:
                    Control.Gravity = GravityFlags.Right;
                    break;

                default:
                    Control.Gravity = GravityFlags.Left;
                    break;
            }
        }
    }
}
