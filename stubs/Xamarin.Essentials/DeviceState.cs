// Stand-in for the device behind Xamarin.Essentials: its storage folder, network, permissions,
// GPS fix and log, which the host (or a test) sets as the user or the device would.
using System;
using System.Collections.Generic;
using System.IO;

namespace Xamarin.Essentials
{
	public static class DeviceState
	{
		/// <summary>The device's data folder; Preferences and SecureStorage keep their files here.</summary>
		public static string DataFolder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "device-data");

		public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;

		/// <summary>The kinds of network the device is connected through.</summary>
		public static List<ConnectionProfile> ConnectionProfiles { get; } = new List<ConnectionProfile> { ConnectionProfile.WiFi };

		/// <summary>The current GPS fix; null means the device has none.</summary>
		public static Location Location { get; set; }

		/// <summary>Status of each permission class; one not listed is granted. RequestAsync answers with it too.</summary>
		public static Dictionary<Type, PermissionStatus> Permissions { get; } = new Dictionary<Type, PermissionStatus>();

		public static string Name { get; set; } = Environment.MachineName;
		public static string Model { get; set; } = "Stand-in device";
		public static string Manufacturer { get; set; } = "Stand-in";
		public static string VersionString { get; set; } = Environment.OSVersion.Version.ToString();

		/// <summary>Where Browser and Map requests are written.</summary>
		public static Action<string> Log { get; set; } = Console.WriteLine;
	}
}
