/*
 * Adds a settable deleted flag to TaskCategory.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileTaskCategory : TaskCategory
    {
        public bool IsDeleted { get; set; }
    }
}
