// Stand-in for Xamarin.Essentials Connectivity, DeviceInfo, Geolocation, Permissions, Browser and
// Map: each answers from DeviceState or writes the request to its log.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

	public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

	public static class Connectivity
	{
		public static NetworkAccess NetworkAccess => DeviceState.NetworkAccess;

		public static System.Collections.Generic.IEnumerable<ConnectionProfile> ConnectionProfiles => DeviceState.ConnectionProfiles;
	}

	public readonly struct DeviceIdiom
	{
		readonly string _name;
		DeviceIdiom(string name) => _name = name;
		public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
		public override string ToString() => _name;
	}

	public readonly struct DevicePlatform
	{
		readonly string _name;
		DevicePlatform(string name) => _name = name;
		public static DevicePlatform Android { get; } = new DevicePlatform("Android");
		public override string ToString() => _name;
	}

	public static class DeviceInfo
	{
		public static string Name => DeviceState.Name;
		public static string Model => DeviceState.Model;
		public static string Manufacturer => DeviceState.Manufacturer;
		public static string VersionString => DeviceState.VersionString;
		/// <summary>
		/// Idiom is fixed to Phone here, and Platform below to Android, whatever DeviceState holds.
		/// Xamarin.Essentials reports the running device's idiom and platform.
		/// </summary>
		public static DeviceIdiom Idiom => DeviceIdiom.Phone;
		public static DevicePlatform Platform => DevicePlatform.Android;
	}

	public class Location
	{
		public Location(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

	public class GeolocationRequest
	{
		public GeolocationRequest(GeolocationAccuracy accuracy) => DesiredAccuracy = accuracy;
		public GeolocationAccuracy DesiredAccuracy { get; set; }
	}

	public static class Geolocation
	{
		/// <summary>
		/// The request's accuracy is ignored and no permission is checked: this returns
		/// DeviceState.Location as it stands, null included. Xamarin.Essentials asks the platform
		/// for a fix and throws PermissionException when location permission is not granted.
		/// </summary>
		public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult(DeviceState.Location);
	}

	public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

	public static class Permissions
	{
		public abstract class BasePermission { }
		public class Camera : BasePermission { }
		public class LocationWhenInUse : BasePermission { }
		public class Photos : BasePermission { }
		public class StorageRead : BasePermission { }
		public class StorageWrite : BasePermission { }

		public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
		{
			lock (DeviceState.Permissions)
				return Task.FromResult(DeviceState.Permissions.TryGetValue(typeof(TPermission), out var status) ? status : PermissionStatus.Granted);
		}

		/// <summary>The user's answer to the request is the status the device state holds.</summary>
		public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => CheckStatusAsync<TPermission>();
	}

	public static class Browser
	{
		public static Task OpenAsync(Uri uri)
		{
			DeviceState.Log("Browser: open " + uri);
			return Task.CompletedTask;
		}
	}

	public enum NavigationMode { None, Default, Bicycling, Driving, Transit, Walking }

	public class MapLaunchOptions
	{
		public string Name { get; set; }
		public NavigationMode NavigationMode { get; set; }
	}

	public static class Map
	{
		public static Task OpenAsync(Location location, MapLaunchOptions options)
		{
			DeviceState.Log($"Map: open {location.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)},{location.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)} \"{options.Name}\" navigation {options.NavigationMode}");
			return Task.CompletedTask;
		}
	}
}
