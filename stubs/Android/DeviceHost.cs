// Stand-in for the Android device itself: the app's data folder, logcat, the status bar's
// notifications, open dialogs and the activity manager that starts activities. The host sets it up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android
{
	public static class DeviceHost
	{
		/// <summary>The app's data folder on the device (files, external files, databases).</summary>
		public static string DataFolder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "device-data");

		/// <summary>Logcat: every line written, and where it is printed as it comes (the host's console).</summary>
		public static List<string> LogLines { get; } = new List<string>();
		public static TextWriter LogWriter { get; set; }

		/// <summary>The status bar: notifications posted and not yet tapped, by id.</summary>
		public static Dictionary<int, Notification> Notifications { get; } = new Dictionary<int, Notification>();

		/// <summary>Dialogs on screen, the newest last; each waits for a tap on one of its buttons.</summary>
		public static List<AlertDialog> Dialogs { get; } = new List<AlertDialog>();

		public static Activity CurrentActivity { get; private set; }

		/// <summary>Boots the device: the app's data lives in dataFolder, the log is printed to log,
		/// and the calling thread becomes the main thread with its message queue.</summary>
		public static void Boot(string dataFolder, TextWriter log = null)
		{
			DataFolder = dataFolder;
			Directory.CreateDirectory(dataFolder);
			LogWriter = log;
			lock (LogLines)
				LogLines.Clear();
			Notifications.Clear();
			Dialogs.Clear();
			NotificationManager.Channels.Clear();
			CurrentActivity = null;
			Looper.PrepareMainLooper();
		}

		public static void Log(string tag, string message)
		{
			string line = $"{DateTime.Now:HH:mm:ss.fff} {tag}: {message}";
			lock (LogLines)
			{
				LogLines.Add(line);
				LogWriter?.WriteLine(line);
			}
		}

		/// <summary>Switches the device's dark mode, as the user does in the system settings: the
		/// configuration changes and the running activity is told.</summary>
		public static void SetNightMode(bool night)
		{
			var config = new Android.Content.Res.Configuration { UiMode = night ? Android.Content.Res.UiMode.NightYes : Android.Content.Res.UiMode.NightNo };
			Android.Content.Res.Resources.System.Configuration = config;
			Log("ActivityManager", $"configuration uiMode={config.UiMode}");
			CurrentActivity?.OnConfigurationChanged(config);
		}

		/// <summary>Taps a notification in the status bar: sends its content intent.</summary>
		public static void Tap(Notification notification)
		{
			Log("NotificationManager", $"tapped \"{notification.Title}\"");
			if (notification.AutoCancel)
				foreach (var id in Notifications.Where(n => n.Value == notification).Select(n => n.Key).ToList())
					Notifications.Remove(id);
			notification.ContentIntent?.Send();
		}

		/// <summary>Starts an activity as the activity manager does: an explicit intent for the running
		/// single-top activity goes to its OnNewIntent, otherwise a new instance gets OnCreate.
		/// Intents for other apps (viewers) are the host's and go to the log.</summary>
		internal static void StartActivity(Intent intent)
		{
			if (intent.ComponentType == null)
			{
				Log("ActivityManager", $"START act={intent.Action} dat={intent.Data} typ={intent.Type} flg={intent.Flags}");
				return;
			}
			Log("ActivityManager", $"START cmp={intent.ComponentType.Name} flg={intent.Flags}");
			var attr = intent.ComponentType.GetCustomAttribute<ActivityAttribute>();
			bool singleTop = attr?.LaunchMode == Android.Content.PM.LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
			if (CurrentActivity != null && CurrentActivity.GetType() == intent.ComponentType && singleTop)
			{
				CurrentActivity.PerformNewIntent(intent);
				return;
			}
			var activity = (Activity)System.Activator.CreateInstance(intent.ComponentType);
			activity.Intent = intent;
			CurrentActivity = activity;
			activity.PerformCreate(null);
		}

		/// <summary>Delivers a push message as FCM does: to the app's service that filters
		/// com.google.firebase.MESSAGING_EVENT.</summary>
		public static void ReceivePush(Firebase.Messaging.RemoteMessage message)
		{
			Log("FirebaseMessaging", $"message {message.MessageId}");
			Type type = _app.GetTypes().Single(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")));
			((Firebase.Messaging.FirebaseMessagingService)System.Activator.CreateInstance(type)).OnMessageReceived(message);
		}

		static Assembly _app;

		/// <summary>The name of the app's drawable with that resource id, as its Resource.Drawable gives it.</summary>
		internal static string DrawableName(int id) =>
			_app.GetTypes().Single(t => t.FullName.EndsWith(".Resource+Drawable")).GetFields().First(f => (int)f.GetRawConstantValue() == id).Name;

		/// <summary>Launches the app as the launcher does: its MainLauncher activity, with the extras
		/// of a tapped notification when given.</summary>
		public static Activity Launch(Assembly app, Bundle extras = null)
		{
			_app = app;
			Type main = app.GetTypes().SingleOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
				?? throw new InvalidOperationException($"{app.GetName().Name} has no MainLauncher activity");
			var intent = new Intent(Intent.ActionMain);
			intent.ComponentType = main;
			if (extras != null)
				intent.PutExtras(extras);
			StartActivity(intent);
			return CurrentActivity;
		}
	}
}
