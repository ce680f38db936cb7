// Stands in for the Android OS's part of starting the app: boots the device on the run's data
// folder, launches the Android head's launcher activity (with a tapped notification's extras when given), runs
// the main thread's queue and prints the log.
using System;
using System.IO;
using System.Reflection;
using Android;
using Android.OS;

namespace AndroidHost
{
	public static class Host
	{
		/// <summary>Boots the device with the app's data in dataFolder and launches the app on the
		/// calling thread, which becomes the main thread. extras: a tapped notification's.</summary>
		public static Android.App.Activity Start(string dataFolder, Bundle extras = null, TextWriter log = null)
		{
			Boot(dataFolder, log);
			return DeviceHost.Launch(Assembly.Load("Dalrenix.Mobile.Xam.Droid"), extras);
		}

		/// <summary>Boots the device with the app's data in dataFolder; the calling thread becomes the main thread.</summary>
		public static void Boot(string dataFolder, TextWriter log = null)
		{
			DeviceHost.Boot(dataFolder, log);
			// The app's storage: Preferences/SecureStorage in shared_prefs, and the personal folder
			// (SpecialFolder.Personal, where SQLite.cs keeps the database) is the app's files dir.
			Xamarin.Essentials.DeviceState.DataFolder = Path.Combine(dataFolder, "shared_prefs");
			Xamarin.Essentials.DeviceState.Log = line => DeviceHost.Log("Essentials", line);
			Environment.SetEnvironmentVariable("HOME", Android.App.Application.Context.FilesDir.AbsolutePath);
			// .NET on Linux gives SpecialFolder.Personal as HOME/Documents, and "" while that does not exist.
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
		}

		/// <summary>dotnet run --project stubs/AndroidHost [-- --data DIR] [--notification "Title" "Body" [ObjectType ObjectId]]</summary>
		public static void Main(string[] args)
		{
			string dataFolder = Path.Combine(Directory.GetCurrentDirectory(), "device-data");
			Bundle extras = null;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data")
					dataFolder = Path.GetFullPath(args[++i]);
				else if (args[i] == "--notification")
				{
					extras = new Bundle();
					extras.PutString("Title", args[++i]);
					extras.PutString("Body", args[++i]);
					if (i + 2 < args.Length)
					{
						extras.PutString("ObjectType", args[++i]);
						extras.PutString("ObjectId", args[++i]);
					}
				}
			}
			Start(dataFolder, extras, Console.Out);
			Looper.Loop();
		}
	}
}
