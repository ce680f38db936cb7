// Stand-in for AndroidX.Core (FileProvider, NotificationCompat, NotificationManagerCompat) and
// Google.Android.Material.Tabs.TabLayout, as far as the app uses them.
using Android.App;
using Android.Content;

namespace AndroidX.Core.Content
{
	public class FileProvider : Java.Lang.Object
	{
		/// <summary>A content URI for a file the provider of that authority shares.</summary>
		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
			new Android.Net.Uri($"content://{authority}/{System.IO.Path.GetRelativePath(global::Android.DeviceHost.DataFolder, file.AbsolutePath)}");
	}
}

namespace AndroidX.Core.App
{
	public class NotificationCompat
	{
		public class Builder : Java.Lang.Object
		{
			readonly Notification _notification = new Notification();

			public Builder(Context context, string channelId) => _notification.ChannelId = channelId;

			public Builder SetContentIntent(PendingIntent intent) { _notification.ContentIntent = intent; return this; }
			public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
			public Builder SetContentText(string text) { _notification.Text = text; return this; }
			/// <summary>
			/// The icon is ignored and never stored, whereas the real builder puts it on the
			/// notification.
			/// </summary>
			public Builder SetLargeIcon(Android.Graphics.Bitmap icon) => this;
			/// <summary>
			/// The icon id is ignored here, whereas the real builder sets it as the notification's
			/// small icon.
			/// </summary>
			public Builder SetSmallIcon(int icon) => this;
			public Builder SetAutoCancel(bool autoCancel) { _notification.AutoCancel = autoCancel; return this; }
			public Builder SetStyle(BigTextStyle style) { _notification.BigText = style.Text; return this; }
			public Notification Build() => _notification;
		}

		public class BigTextStyle : Java.Lang.Object
		{
			internal string Text { get; private set; }
			public BigTextStyle BigText(string text) { Text = text; return this; }
		}
	}

	public class NotificationManagerCompat : Java.Lang.Object
	{
		public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

		public void Notify(int id, Notification notification) =>
			((NotificationManager)Application.Context.GetSystemService(Context.NotificationService)).Notify(id, notification);
	}
}

namespace Google.Android.Material.Tabs
{
	public class TabLayout : global::Android.Views.ViewGroup
	{
		public const int ModeScrollable = 0;

		public TabLayout(Context context) : base(context) { }

		public int TabMode { get; set; }
		public global::Android.Graphics.Color SelectedTabIndicatorColor { get; private set; }
		public int TabCount => (GetChildAt(0) as global::Android.Views.ViewGroup)?.ChildCount ?? 0;

		public void SetSelectedTabIndicatorColor(global::Android.Graphics.Color color) => SelectedTabIndicatorColor = color;
		/// <summary>
		/// A negative index still yields a Tab in this stub, whereas the real TabLayout gives null
		/// for any index outside zero to TabCount minus one.
		/// </summary>
		public Tab GetTabAt(int index) => index < TabCount ? new Tab(index) : null;

		public class Tab : Java.Lang.Object
		{
			internal Tab(int position) => Position = position;
			public int Position { get; }
		}
	}
}
