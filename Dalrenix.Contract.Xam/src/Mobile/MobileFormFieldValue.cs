/*
 * Adds a new flag to FormFieldValue and a typed view of FormTypeField that reads null when the
 * field is another class.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileFormFieldValue : FormFieldValue
    {
        public bool IsNew { get; set; }

        public MobileFormTypeField MobileFormTypeField
        {
            get { return FormTypeField as MobileFormTypeField; }
            set { FormTypeField = value; }
        }
    }
}
