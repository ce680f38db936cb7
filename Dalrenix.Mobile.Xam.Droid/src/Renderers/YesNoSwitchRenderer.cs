/*
 * Android renderer registered for every Xamarin.Forms Switch that, once the base builds the native
 * switch, sets its on and off labels to fixed English words.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Renderers;

[assembly: ExportRenderer(typeof(Switch), typeof(YesNoSwitchRenderer))]
namespace Dalrenix.Mobile.Xam.Droid.Renderers
{
    internal class YesNoSwitchRenderer : SwitchRenderer
    {
        public YesNoSwitchRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                Control.TextOn = "Yes";
                Control.TextOff = "No";
            }
        }
    }
}
