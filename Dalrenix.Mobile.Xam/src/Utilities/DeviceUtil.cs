/*
 * Returns the device's user-visible name, or its model when the name is null.
 */
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class DeviceUtil
    {
        public static string GetDeviceNameOrModel()
        {
            return DeviceInfo.Name ?? DeviceInfo.Model;
        }
    }
}
