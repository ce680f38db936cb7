/*
 * Exposes the platform's 24-hour clock setting through a service resolved once, on first use.
 */
using Dalrenix.Mobile.Xam;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam
{
	public static class MoreDeviceInfo
	{
		private static readonly IPlatformDeviceInfo _platformDeviceInfo = DependencyService.Get<IPlatformDeviceInfo>();
		public static bool Is24HourFormat => _platformDeviceInfo.Is24HourFormat;
	}
}
