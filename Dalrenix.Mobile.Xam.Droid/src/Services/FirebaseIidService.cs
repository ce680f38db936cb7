/*
 * Android service bound to the Firebase instance-ID event that reads the refreshed registration
 * token, logs it at debug level and hands it to SendRegistrationToServer.
 */
using Android.App;
using Android.Content;
using Android.Util;

using Firebase.Iid;

using Dalrenix.Mobile.Xam.Droid;
using Dalrenix.Mobile.Xam.Droid.Services;

namespace Dalrenix.Mobile.Xam.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class FirebaseIidService : FirebaseInstanceIdService
    {
        // Tag for this service's Android log entries.
        const string TAG = "FirebaseIidService";

        public override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Log.Debug(TAG, "Refreshed token: " + refreshedToken);
            SendRegistrationToServer(refreshedToken);
        }

        void SendRegistrationToServer(string token)
        {
        }
    }
}
