/*
 * Android implementation of AbstractFirebaseCloudMessagingService's topic calls, passing topic
 * names straight to Firebase Messaging.
 */
using System;

using Firebase.Messaging;

using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(FirebaseCloudMessagingService))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    class FirebaseCloudMessagingService : AbstractFirebaseCloudMessagingService
    {
        public override void SubscribeTopic(String topic)
        {
            // Null or empty topics are ignored instead of being sent to Firebase.
            if (String.IsNullOrEmpty(topic)) return;

            FirebaseMessaging.Instance.SubscribeToTopic(topic);
        }

        public override void UnsubscribeTopic(String topic)
        {
            if (String.IsNullOrEmpty(topic)) return;

            FirebaseMessaging.Instance.UnsubscribeFromTopic(topic);
        }
    }
}
