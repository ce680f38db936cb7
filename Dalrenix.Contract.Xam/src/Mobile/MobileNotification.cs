/*
 * Adds two flags to Notification. IsPush starts true and ShouldAlert starts false.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileNotification : Notification
    {
        public bool ShouldAlert { get; set; }

        public bool IsPush { get; set; } = true;
    }
}
