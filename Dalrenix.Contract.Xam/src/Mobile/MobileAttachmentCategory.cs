/*
 * Adds a settable deleted flag to AttachmentCategory.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileAttachmentCategory : AttachmentCategory
    {
        public bool IsDeleted { get; set; }
    }
}
