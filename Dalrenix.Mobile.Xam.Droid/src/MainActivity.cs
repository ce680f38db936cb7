// The app's launcher activity: starts Xamarin.Forms and the shared App, creates the notification
// channel and hands a tapped notification's extras to App.NotificationTapped.
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

using Xamarin.Forms;

using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Droid
{
    /// <summary>
    /// SingleTop makes a notification tap arrive through OnNewIntent instead of a new OnCreate
    /// while this activity is on top, so both paths read the tapped notification. The listed
    /// configuration changes keep rotation or a dark mode switch from recreating the activity.
    /// </summary>
    [Activity(Label = App.AppName, Icon = "@drawable/img_notification", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// A notification posted with this id on Android 8 or later falls under the channel
        /// CreateNotificationChannel registers.
        /// </summary>
        public const string CHANNEL_ID = "DalrenixNotifications";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Forms.Init has to run before any Xamarin.Forms type is used, here before the color
            // dictionaries and App are built.
            Forms.Init(this, savedInstanceState);
            CreateNotificationChannel();

            // Unspecified and Light share one dictionary, so a device with no theme preference
            // gets the light colors.
            var lightColors = new LightAppColors().Resources;
            var themeResources = new Dictionary<OSAppTheme, ResourceDictionary>
            {
                { OSAppTheme.Unspecified, lightColors },
                { OSAppTheme.Light, lightColors },
                { OSAppTheme.Dark, new DarkAppColors().Resources },
            };

            string version = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            // Read before LoadApplication so App is built knowing whether this launch came from a
            // notification tap.
            MobileNotification notification = GetTappedNotification(Intent);

            LoadApplication(new App(version, themeResources, notification != null));

            // Handed over only after LoadApplication, once the App exists to take it.
            if (notification != null) App.CurrentApp.NotificationTapped(notification);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            MobileNotification notification = GetTappedNotification(intent);
            // An intent without notification extras gives null and nothing is passed on.
            if (notification != null) App.CurrentApp.NotificationTapped(notification);
        }

        /// <summary>
        /// The notification whose tap started this intent, from the extras NotificationService and
        /// FirebaseNotificationService put on it; null for a plain launch.
        /// </summary>
        private static MobileNotification GetTappedNotification(Intent intent)
        {
            Bundle extras = intent?.Extras;
            // A "Title" extra marks the intent as a notification tap; without it the extras belong
            // to some other launch.
            if (extras == null || !extras.ContainsKey("Title")) return null;

            // FCM data values arrive as strings, local notifications put booleans.
            bool GetFlag(string key, bool defaultValue) =>
                bool.TryParse(extras.GetString(key), out bool value) ? value : extras.GetBoolean(key, defaultValue);

            // Worked cases: an FCM value "false" for IsPush parses to false, while a missing
            // IsPush gives true and a missing ShouldAlert gives false. An ObjectId that is not a
            // Guid becomes null.
            return new MobileNotification
            {
                Title = extras.GetString("Title"),
                Body = extras.GetString("Body"),
                ObjectType = extras.GetString("ObjectType"),
                ObjectId = Guid.TryParse(extras.GetString("ObjectId"), out Guid objectId) ? objectId : (Guid?)null,
                IsPush = GetFlag("IsPush", true),
                ShouldAlert = GetFlag("ShouldAlert", false),
            };
        }

        private void CreateNotificationChannel()
        {
            // Channels exist from Android 8 on; earlier versions post without one.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O) return;

            var channel = new NotificationChannel(CHANNEL_ID, App.AppName, NotificationImportance.Default)
            {
                Description = "Dalrenix notifications"
            };

            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }
    }
}
