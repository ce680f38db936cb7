// Stand-in for Firebase.Messaging and Firebase.Iid (Xamarin.Firebase bindings): topic calls go to
// the log; a push message is handed to the app's messaging service as FCM does.
using System.Collections.Generic;

namespace Firebase.Messaging
{
	public class FirebaseMessaging : Java.Lang.Object
	{
		public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

		public void SubscribeToTopic(string topic) => Android.DeviceHost.Log("FirebaseMessaging", "subscribe " + topic);
		public void UnsubscribeFromTopic(string topic) => Android.DeviceHost.Log("FirebaseMessaging", "unsubscribe " + topic);
	}

	public class FirebaseMessagingService : Android.App.Service
	{
		public virtual void OnMessageReceived(RemoteMessage message) { }
	}

	public class RemoteMessage : Java.Lang.Object
	{
		readonly Notification _notification;

		public RemoteMessage(string messageId, string title, string body, IDictionary<string, string> data)
		{
			MessageId = messageId;
			_notification = new Notification(title, body);
			Data = data;
		}

		/// <summary>A data-only message: it has no notification part.</summary>
		public RemoteMessage(string messageId, IDictionary<string, string> data)
		{
			MessageId = messageId;
			Data = data;
		}

		public string MessageId { get; }
		public IDictionary<string, string> Data { get; }
		/// <summary>Null for a data-only message, as in FCM.</summary>
		public Notification GetNotification() => _notification;

		public class Notification : Java.Lang.Object
		{
			internal Notification(string title, string body) { Title = title; Body = body; }
			public string Title { get; }
			public string Body { get; }
		}
	}
}

namespace Firebase.Iid
{
	public class FirebaseInstanceIdService : Android.App.Service
	{
		public virtual void OnTokenRefresh() { }
	}

	public class FirebaseInstanceId : Java.Lang.Object
	{
		public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();
		public string Token { get; } = System.Guid.NewGuid().ToString("N");
	}
}
