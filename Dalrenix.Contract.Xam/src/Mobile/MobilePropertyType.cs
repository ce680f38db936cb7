/*
 * Adds a deleted flag and a CurrentValue MobileProperty to PropertyType.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobilePropertyType : PropertyType
    {
        public bool IsDeleted { get; set; }

        public MobileProperty CurrentValue { get; set; }
    }
}
