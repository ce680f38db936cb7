/*
 * Android service bound to the Firebase messaging event that turns each incoming message into a
 * local notification; tapping it opens MainActivity with the title, body and every data pair as
 * intent extras. The notification itself comes from NotificationService.BuildNotification.
 */
using Android.App;
using Android.Content;
using Android.Util;

using AndroidX.Core.App;

using Firebase.Messaging;

using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Droid.Services;

namespace Dalrenix.Mobile.Xam.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseNotificationService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            // A data-only message has no notification part.
            var title = message.GetNotification()?.Title;
            var body = message.GetNotification()?.Body;

            // The message ID's hash is both the notification ID and the pending-intent request
            // code, so distinct IDs usually give separate notifications.
            int notificationId = message.MessageId.GetHashCode();

            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("Title", title);
            intent.PutExtra("Body", body);

            Notification notification;

            // iterate over the remote message data and add each to the intent
            if (message.Data != null)
            {
                foreach (var item in message.Data.Keys)
                {
                    // Data pairs go in after Title and Body, so a data key of the same name
                    // overwrites them.
                    intent.PutExtra(item, message.Data[item]);
                }
            }

            var pendingIntent = PendingIntent.GetActivity(this, notificationId, intent, PendingIntentFlags.OneShot);

            notification = Services.NotificationService.BuildNotification(this, pendingIntent, title, body);

            NotificationManagerCompat.From(this).Notify(notificationId, notification);
        }
    }
}
