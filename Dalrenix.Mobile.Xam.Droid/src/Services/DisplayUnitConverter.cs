// Android's IDisplayUnitConverter: pixels to display units and back with the screen's density.
using System;

using Android.App;

using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Utilities;

[assembly: Xamarin.Forms.Dependency(typeof(DisplayUnitConverter))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    /// <summary>
    /// Converts between pixels and display units (dp) with the screen's density.
    /// </summary>
    public class DisplayUnitConverter : IDisplayUnitConverter
    {
        private static float Density => Application.Context.Resources.DisplayMetrics.Density;

        public int ToDisplayUnit(int pixels) => (int)Math.Round(pixels / Density);

        public int ToPixels(int displayUnits) => (int)Math.Round(displayUnits * Density);
    }
}
