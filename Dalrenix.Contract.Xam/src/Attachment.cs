/*
 * Describes a file attached to an Asset and filed under an AttachmentCategory, with its file type,
 * size in FileSize, upload date and raw bytes in Content.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Attachment : DalrenixXamarinEntity
	{
		public Guid? AttachmentId { get; set; }
		public String Name { get; set; }
		public String Description { get; set; }
		public AttachmentCategory AttachmentCategory { get; set; }
		public Asset Asset { get; set; }
		public String FileType { get; set; }
		public Int64? FileSize { get; set; }
		public DateTime? UploadDate { get; set; }
		public byte[] Content { get; set; }
	}
}
