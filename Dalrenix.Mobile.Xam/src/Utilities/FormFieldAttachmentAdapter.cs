/*
 * Lets a form field's file value be handled as a MobileAttachment and converted back. Id, name,
 * type, size and content are copied member by member in each direction, with the id mapped between
 * AttachmentId and FormFieldValueId.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public class FormFieldAttachmentAdapter : MobileAttachment
    {
        /// <summary>
        /// Only the five file members are set on the new FormFieldValue.
        /// </summary>
        public static FormFieldValue ToFormFieldValue(MobileAttachment attachment)
        {
            return new FormFieldValue
            {
                FormFieldValueId = attachment.AttachmentId,
                FileName = attachment.Name,
                FileType = attachment.FileType,
                FileSize = attachment.FileSize,
                FileContent = attachment.Content,
            };
        }

        public FormFieldAttachmentAdapter(FormFieldValue formFieldValue)
        {
            AttachmentId = formFieldValue.FormFieldValueId;
            Name = formFieldValue.FileName;
            FileType = formFieldValue.FileType;
            FileSize = formFieldValue.FileSize;
            Content = formFieldValue.FileContent;
        }

        /// <summary>
        /// Goes through the static converter, so the result reflects any changes made to this
        /// adapter after construction.
        /// </summary>
        public FormFieldValue ToFormFieldValue()
        {
            return ToFormFieldValue(this);
        }
    }
}
