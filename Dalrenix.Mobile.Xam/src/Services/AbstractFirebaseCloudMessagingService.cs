// Push-notification topics; the platform subscribes the device through Firebase Cloud Messaging.
namespace Dalrenix.Mobile.Xam.Services
{
    public abstract class AbstractFirebaseCloudMessagingService
    {
        public abstract void SubscribeTopic(string topic);

        public abstract void UnsubscribeTopic(string topic);
    }
}
