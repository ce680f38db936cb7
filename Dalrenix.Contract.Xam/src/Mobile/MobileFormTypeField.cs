/*
 * Adds a settable PreviousValue, typed as FormFieldValue, to FormTypeField.
 */
namespace Dalrenix.Contract.Xam.Mobile
{
    public class MobileFormTypeField : FormTypeField
    {
        public FormFieldValue PreviousValue { get; set; }
    }
}
