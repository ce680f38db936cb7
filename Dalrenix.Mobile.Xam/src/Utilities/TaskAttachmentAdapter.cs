/*
 * Converts between task attachments and the MobileAttachment shape, copying id, name, file type,
 * size and content. The IsNew flag travels only with MobileTaskAttachment. The static converter
 * always creates a MobileTaskAttachment, so IsNew survives a round trip. The constructor that
 * takes a plain TaskAttachment does not set IsNew.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public class TaskAttachmentAdapter : MobileAttachment
    {
        /// <summary>
        /// The result is typed as TaskAttachment but created as MobileTaskAttachment, so a caller
        /// can cast it back to read IsNew.
        /// </summary>
        public static TaskAttachment ToTaskAttachment(MobileAttachment attachment)
        {
            var taskValue = new MobileTaskAttachment();
            taskValue.TaskAttachmentId = attachment.AttachmentId;
            taskValue.Name = attachment.Name;
            taskValue.FileType = attachment.FileType;
            taskValue.FileSize = attachment.FileSize;
            taskValue.Content = attachment.Content;
            taskValue.IsNew = attachment.IsNew;

            return taskValue;
        }

        public TaskAttachmentAdapter(MobileTaskAttachment taskValue)
        {
            AttachmentId = taskValue.TaskAttachmentId;
            Name = taskValue.Name;
            FileType = taskValue.FileType;
            FileSize = taskValue.FileSize;
            Content = taskValue.Content;
            IsNew = taskValue.IsNew;
        }

        /// <summary>
        /// Used when the source has no IsNew flag to copy.
        /// </summary>
        public TaskAttachmentAdapter(TaskAttachment taskValue)
        {
            AttachmentId = taskValue.TaskAttachmentId;
            Name = taskValue.Name;
            FileType = taskValue.FileType;
            FileSize = taskValue.FileSize;
            Content = taskValue.Content;
        }

        public TaskAttachment ToTaskAttachment()
        {
            return ToTaskAttachment(this);
        }
    }
}
