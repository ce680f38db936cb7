/*
 * Builds and posts local notifications on MainActivity.CHANNEL_ID. BuildNotification is shared
 * with FirebaseNotificationService; ShowNotification puts title, body, object type and ID plus
 * IsPush false and ShouldAlert true into an intent for MainActivity, wraps it in a pending intent
 * and posts the result.
 */
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;

using AndroidX.Core.App;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(NotificationService))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    public class NotificationService : INotificationService
    {
        public static Notification BuildNotification(Context context, PendingIntent pendingIntent, string title, string body)
        {

            // On Android 8 and later the channel ID picks the channel; older versions ignore it.
            NotificationCompat.Builder builder = new NotificationCompat.Builder(context, MainActivity.CHANNEL_ID)
                .SetContentIntent(pendingIntent) // Start activity when pressed
                .SetContentTitle(title)
                .SetContentText(body)
                .SetLargeIcon(BitmapFactory.DecodeResource(Application.Context.Resources, Resource.Drawable.img_notification))
                .SetSmallIcon(Resource.Drawable.img_notification)
                .SetAutoCancel(true); // Dismiss notification from notification area when clicked

            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean)
            {
                // BigTextStyle shows the whole body when expanded instead of one cut-off line.
                builder.SetStyle(new NotificationCompat.BigTextStyle().BigText(body));
            }


            return builder.Build();
        }

        public void ShowNotification(string title, string body, string objectType = null, string objectId = null)
        {
            // The title's hash is both notification ID and request code, so a second call with the
            // same title replaces the shown notification and, through UpdateCurrent, the extras of
            // its pending intent.
            int notificationId = title.GetHashCode();

            var intent = new Intent(Application.Context, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("Title", title);
            intent.PutExtra("Body", body);
            intent.PutExtra("ObjectType", objectType);
            intent.PutExtra("ObjectId", objectId);
            intent.PutExtra("IsPush", false);
            intent.PutExtra("ShouldAlert", true);

            PendingIntent pendingIntent = PendingIntent.GetActivity(Application.Context, notificationId, intent, PendingIntentFlags.UpdateCurrent);

            Notification notification = BuildNotification(Application.Context, pendingIntent, title, body);

            NotificationManager notificationManager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
            notificationManager.Notify(notificationId, notification);
        }
    }
}
