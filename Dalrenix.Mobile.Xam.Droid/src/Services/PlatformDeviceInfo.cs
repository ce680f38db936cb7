// Android's IPlatformDeviceInfo: whether the device's clock shows 24 hours.
using Android.App;

using Dalrenix.Mobile.Xam.Droid.Services;

[assembly: Xamarin.Forms.Dependency(typeof(PlatformDeviceInfo))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    /// <summary>
    /// The device's clock setting: 24-hour when the user (or the locale) chose it.
    /// </summary>
    public class PlatformDeviceInfo : IPlatformDeviceInfo
    {
        public bool Is24HourFormat => Android.Text.Format.DateFormat.Is24HourFormat(Application.Context);
    }
}
