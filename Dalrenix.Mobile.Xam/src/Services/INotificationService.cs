/*
 * Shows a notification, which can be tagged with an object's type and ID.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    public interface INotificationService
    {
        void ShowNotification(string title, string body, string objectType = null, string objectId = null);
    }
}
