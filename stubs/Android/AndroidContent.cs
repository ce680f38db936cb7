// Stand-in for Android.Content, Android.Content.PM/Res, Android.OS, Android.Util, Android.Webkit and
// Android.Runtime (Mono.Android): contexts whose folders live under the device's data folder,
// intents, bundles, the main looper, logcat and the MIME type map.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string NotificationService = "notification";
		static readonly Android.App.NotificationManager Notifications = new Android.App.NotificationManager();
		static XElement _manifest;

		/// <summary>The app's manifest, read as the package manager does.</summary>
		internal static XElement Manifest => _manifest ??= XElement.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));

		public string PackageName => (string)Manifest.Attribute("package");
		public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
		public Res.Resources Resources => Res.Resources.System;
		public Java.IO.File FilesDir => Dir("files");
		public Java.IO.File GetExternalFilesDir(string type) => Dir(Path.Combine("external", "files", type ?? ""));

		static Java.IO.File Dir(string relative)
		{
			string path = Path.Combine(DeviceHost.DataFolder, relative).TrimEnd('/');
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		/// <summary>
		/// Any name but the notification service gives null here, unlike Android, which returns its
		/// service for each known name.
		/// </summary>
		public Java.Lang.Object GetSystemService(string name) => name == NotificationService ? Notifications : null;

		public void StartActivity(Intent intent) => DeviceHost.StartActivity(intent);
	}

	public class ContextWrapper : Context
	{
	}

	[Flags]
	public enum ActivityFlags
	{
		SingleTop = 0x20000000, NewTask = 0x10000000, ClearTop = 0x04000000, NewDocument = 0x00080000,
		GrantReadUriPermission = 0x00000001
	}

	public class ActivityNotFoundException : Exception
	{
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";

		public Intent(string action) => Action = action;
		public Intent(Context packageContext, Type type) => ComponentType = type;

		public string Action { get; }
		/// <summary>The activity class an explicit intent starts.</summary>
		public Type ComponentType { get; internal set; }
		public Android.Net.Uri Data { get; private set; }
		public string Type { get; private set; }
		public ActivityFlags Flags { get; private set; }
		public OS.Bundle Extras { get; private set; }

		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }

		public Intent PutExtra(string name, string value) => Put(name, value);
		public Intent PutExtra(string name, bool value) => Put(name, value);
		public Intent PutExtras(OS.Bundle extras)
		{
			foreach (var kv in extras.Values) Put(kv.Key, kv.Value);
			return this;
		}

		Intent Put(string name, object value)
		{
			(Extras ??= new OS.Bundle()).Values[name] = value;
			return this;
		}
	}
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		readonly string _uri;
		internal Uri(string uri) => _uri = uri;
		public override string ToString() => _uri;
	}
}

namespace Android.Content.PM
{
	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	[Flags]
	public enum ConfigChanges { Orientation = 0x80, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800 }

	public class PackageInfo
	{
		public string VersionName { get; internal set; }
	}

	public class PackageManager
	{
		/// <summary>
		/// The package name and flags are ignored, so any name gets this app's version name.
		/// Android throws PackageManager.NameNotFoundException for a package that is not installed.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			XNamespace android = "http://schemas.android.com/apk/res/android";
			return new PackageInfo { VersionName = (string)Context.Manifest.Attribute(android + "versionName") };
		}
	}
}

namespace Android.Content.Res
{
	[Flags]
	public enum UiMode { NightUndefined = 0, NightNo = 0x10, NightYes = 0x20, NightMask = 0x30 }

	public class Configuration
	{
		public UiMode UiMode { get; set; } = UiMode.NightNo;
	}

	public class Resources
	{
		/// <summary>The device's one display and configuration.</summary>
		public static Resources System { get; } = new Resources();
		public Configuration Configuration { get; internal set; } = new Configuration();
		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
	}
}

namespace Android.OS
{
	public enum BuildVersionCodes { JellyBean = 16, O = 26, Q = 29 }

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>The stand-in device runs Android 10.</summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
		}
	}

	public class Bundle : Java.Lang.Object
	{
		internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
		public void PutString(string key, string value) => Values[key] = value;
		public bool ContainsKey(string key) => Values.ContainsKey(key);
		public string GetString(string key) => Values.TryGetValue(key, out var v) ? v as string : null;
		public bool GetBoolean(string key, bool defaultValue) => Values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
	}

	/// <summary>The main thread's message queue. The host prepares it on its thread and loops it.</summary>
	public sealed class Looper
	{
		readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		SynchronizationContext _context;

		public static Looper MainLooper { get; private set; }
		public Thread Thread { get; private set; }

		public static void PrepareMainLooper()
		{
			MainLooper = new Looper { Thread = Thread.CurrentThread };
			MainLooper._context = new LooperSynchronizationContext(MainLooper);
			SynchronizationContext.SetSynchronizationContext(MainLooper._context);
		}

		internal void Post(Action action) => _queue.Add(action);

		internal void PostDelayed(Action action, TimeSpan delay)
		{
			Timer timer = null;
			timer = new Timer(_ => { timer.Dispose(); Post(action); }, null, delay, Timeout.InfiniteTimeSpan);
		}

		public static void Loop()
		{
			while (true)
				MainLooper.RunOnce(Timeout.InfiniteTimeSpan);
		}

		/// <summary>Runs the next message, waiting up to timeout for one; false when none came.
		/// What a message throws goes to the caller, as an uncaught exception stops the app.</summary>
		public bool RunOnce(TimeSpan timeout)
		{
			if (!_queue.TryTake(out var action, timeout))
				return false;
			SynchronizationContext.SetSynchronizationContext(_context);
			action();
			return true;
		}

		sealed class LooperSynchronizationContext : SynchronizationContext
		{
			readonly Looper _looper;
			public LooperSynchronizationContext(Looper looper) => _looper = looper;
			public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state)
			{
				if (Thread.CurrentThread == _looper.Thread) d(state);
				else
				{
					using var done = new ManualResetEventSlim();
					_looper.Post(() => { try { d(state); } finally { done.Set(); } });
					done.Wait();
				}
			}
			public override SynchronizationContext CreateCopy() => this;
		}
	}
}

namespace Android.Util
{
	public static class Log
	{
		public static int Debug(string tag, string msg) { DeviceHost.Log(tag, msg); return 0; }
	}

	public class DisplayMetrics
	{
		/// <summary>An xhdpi screen: two pixels to a display unit.</summary>
		public float Density { get; set; } = 2f;
	}
}

namespace Android.Webkit
{
	public class MimeTypeMap : Java.Lang.Object
	{
		/// <summary>
		/// Only the extensions listed here have a type. Android's map knows many more, so an
		/// extension missing from this list gives null here but a type on a device.
		/// </summary>
		static readonly Dictionary<string, string> Types = new Dictionary<string, string>
		{
			["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
			["bmp"] = "image/bmp", ["webp"] = "image/webp", ["pdf"] = "application/pdf", ["txt"] = "text/plain",
			["csv"] = "text/csv", ["html"] = "text/html", ["xml"] = "text/xml", ["zip"] = "application/zip",
			["mp4"] = "video/mp4", ["mp3"] = "audio/mpeg", ["doc"] = "application/msword",
			["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
			["xls"] = "application/vnd.ms-excel",
			["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
		};

		public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

		/// <summary>Null for an extension with no known type, as on Android.</summary>
		public string GetMimeTypeFromExtension(string extension) =>
			extension != null && Types.TryGetValue(extension, out var type) ? type : null;
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class PreserveAttribute : Attribute
	{
	}
}
