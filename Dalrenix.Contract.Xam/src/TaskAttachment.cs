using System;

namespace Dalrenix.Contract.Xam
{
    /// <summary>
    /// This class mirrors the AttachmentModel that Dalrenix XS uses to store attachment files
    /// while a Task item is being edited.
    /// 
    /// SourceSystemId is used by mobile apps to associate a new file that is being uploaded to
    ///    the DalrenixExpress cloud server. SourceSystemId is set to null once the file has been
    ///    uploaded. A non-null value of SourceSystemId on a new file allows the cloud 
    ///    server to recognize it as a new file and thus add a new record to the TaskAttachment table.
    /// </summary>
    public class TaskAttachment : IEquatable<TaskAttachment>
    {
        public Guid? TaskAttachmentId { get; set; }
        public String Name { get; set; }
        public String FileType { get; set; }
        public Int64? FileSize { get; set; }
        public byte[] Content { get; set; }

        public string SourceSystemId { get; set; }

		/// <summary>
		/// Content is compared by reference, so two copies of the same bytes are not equal.
		/// </summary>
		public bool Equals(TaskAttachment other)
		{
			if (other == null)
				return false;

			// Every member must match, so a file counts as changed once its SourceSystemId is
			// cleared after upload.
			return  TaskAttachmentId == other.TaskAttachmentId &&
					Name == other.Name &&
					FileType == other.FileType &&
					FileSize == other.FileSize &&
					Content == other.Content &&
					SourceSystemId == other.SourceSystemId;
		}
	}
}
