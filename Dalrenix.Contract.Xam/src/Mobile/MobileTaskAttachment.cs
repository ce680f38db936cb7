/*
 * Adds a settable IsNew flag to TaskAttachment, with no deleted flag.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileTaskAttachment : TaskAttachment
    {
        public bool IsNew { get; set; }
    }
}
