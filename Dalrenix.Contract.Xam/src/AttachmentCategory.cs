/*
 * Names a category that Attachment records are filed under.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class AttachmentCategory : DalrenixXamarinEntity
	{
		public Guid? AttachmentCategoryId { get; set; }
		public string Name { get; set; }
	}
}
