/*
 * A TaskAttachment tied to a TaskRevision through TaskRevisionId, with its own id.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class TaskRevisionAttachment : TaskAttachment
	{
		public Guid? TaskRevisionAttachmentId { get; set; }

		public Guid? TaskRevisionId { get; set; }
	}
}
