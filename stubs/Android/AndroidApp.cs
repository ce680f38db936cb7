// Stand-in for Android.App (Mono.Android): application, activity, service attributes,
// notifications, pending intents and alert dialogs, as far as the app uses them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
	public class Application : ContextWrapper
	{
		static Application _context;

		/// <summary>The application's context, made on first use like the process's Application.</summary>
		public static Context Context => _context ??= new Application();
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public bool MainLauncher { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) => Actions = actions;
		public string[] Actions { get; }
	}

	public class Activity : ContextWrapper
	{
		public Intent Intent { get; set; }

		/// <summary>
		/// Android throws SuperNotCalledException when an override of OnCreate does not call the
		/// base method; this empty stub does no such check.
		/// </summary>
		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnNewIntent(Intent intent) { }
		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }

		internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
		internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

		/// <summary>
		/// Any id gives a drawable here, while Android throws Resources.NotFoundException for an id
		/// with no resource.
		/// </summary>
		public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable(id);
	}

	public class Service : ContextWrapper
	{
	}

	[Flags]
	public enum PendingIntentFlags { OneShot = 0x40000000, UpdateCurrent = 0x08000000, Immutable = 0x04000000 }

	/// <summary>An intent handed to the system to be sent later (a notification's tap).</summary>
	public sealed class PendingIntent : Java.Lang.Object
	{
		static readonly Dictionary<int, PendingIntent> Activities = new Dictionary<int, PendingIntent>();
		Intent _intent;
		readonly PendingIntentFlags _flags;
		bool _sent;

		PendingIntent(Intent intent, PendingIntentFlags flags) { _intent = intent; _flags = flags; }

		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			// One pending intent per request code; UpdateCurrent replaces the extras of the one kept.
			if (Activities.TryGetValue(requestCode, out var existing) && !existing._sent && flags.HasFlag(PendingIntentFlags.UpdateCurrent))
			{
				existing._intent = intent;
				return existing;
			}
			// Without UpdateCurrent this stub makes a new pending intent carrying the new extras,
			// where Android hands back the kept one unchanged. It also matches by request code
			// alone, while Android compares the intents' action, data, type and component as well.
			return Activities[requestCode] = new PendingIntent(intent, flags);
		}

		public void Send()
		{
			// A second send of a one-shot intent throws InvalidOperationException here, where
			// Android throws PendingIntent.CanceledException.
			if (_sent && _flags.HasFlag(PendingIntentFlags.OneShot))
				throw new InvalidOperationException("PendingIntent was canceled");
			_sent = true;
			DeviceHost.StartActivity(_intent);
		}
	}

	public class Notification : Java.Lang.Object
	{
		public string ChannelId { get; internal set; }
		public string Title { get; internal set; }
		public string Text { get; internal set; }
		public string BigText { get; internal set; }
		public PendingIntent ContentIntent { get; internal set; }
		public bool AutoCancel { get; internal set; }
	}

	public enum NotificationImportance { Default = 3, High = 4 }

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
		public string Id { get; }
		public string Name { get; }
		public string Description { get; set; }
	}

	public class NotificationManager : Java.Lang.Object
	{
		internal static readonly HashSet<string> Channels = new HashSet<string>();

		public void CreateNotificationChannel(NotificationChannel channel)
		{
			Channels.Add(channel.Id);
			DeviceHost.Log("NotificationManager", $"channel {channel.Id} \"{channel.Name}\"");
		}

		public void Notify(int id, Notification notification)
		{
			// Since Android 8 a notification on a channel that was never created is dropped.
			if (!Channels.Contains(notification.ChannelId))
			{
				DeviceHost.Log("NotificationManager", $"no channel {notification.ChannelId}: dropped \"{notification.Title}\"");
				return;
			}
			DeviceHost.Notifications[id] = notification;
			DeviceHost.Log("NotificationManager", $"notify {id} \"{notification.Title}\": {notification.Text}");
		}
	}

	/// <summary>A dialog on screen; a tap on one of its buttons answers and closes it.</summary>
	public class AlertDialog
	{
		readonly Action<string> _answer;

		public AlertDialog(string title, string message, IEnumerable<string> buttons, Action<string> answer)
		{
			Title = title;
			Message = message;
			Buttons = new List<string>(buttons);
			_answer = answer;
		}

		public string Title { get; }
		public string Message { get; }
		public IReadOnlyList<string> Buttons { get; }

		public void Show()
		{
			DeviceHost.Dialogs.Add(this);
			DeviceHost.Log("Dialog", $"\"{Title}\" {Message} [{string.Join(" | ", Buttons)}]");
		}

		public void Tap(string button)
		{
			if (!DeviceHost.Dialogs.Contains(this) || (button != null && !((List<string>)Buttons).Contains(button)))
				throw new InvalidOperationException($"No button \"{button}\" on dialog \"{Title}\"");
			DeviceHost.Dialogs.Remove(this);
			DeviceHost.Log("Dialog", $"\"{Title}\" answered {button ?? "(back)"}");
			_answer(button);
		}
	}
}
