/*
 * Describes a work item on an Asset: its title, description, status, category and priority, who
 * assigned it to whom and when, its due and completion dates, and its file attachments.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrenix.Contract.Xam
{
	/// <summary>
	/// Inside this namespace the name Task refers to this class, not System.Threading.Tasks.Task,
	/// because types in the enclosing namespace take precedence over using directives.
	/// </summary>
	public class Task : DalrenixXamarinEntity
	{
		public Guid? TaskId { get; set; }
		public Asset Asset { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public TaskStatusType TaskStatusType { get; set; }
		public TaskCategory TaskCategory { get; set; }
		public DateTime? AssignedOnDate { get; set; }
		public User AssignedToUser { get; set; }
		public User AssignedByUser { get; set; }
		public DateTime? DueDate { get; set; }
		public DateTime? CompletedDate { get; set; }
		public TaskPriority Priority { get; set; }
		/// <summary>
		/// A flag stored apart from Attachments; nothing here derives one from the other.
		/// </summary>
		public bool HasTaskAttachments { get; set; }

		public virtual List<TaskAttachment> Attachments { get; set; }
	}
}
