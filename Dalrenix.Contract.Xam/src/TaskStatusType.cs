/*
 * Describes a task status by id and name. The static fields hold fixed ids for the new,
 * in-progress, completed and removed statuses, for comparing against TaskStatusTypeId.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class TaskStatusType
	{
		public static readonly Guid NewTypeId = Guid.Parse("BE90B6EB-3CA6-4305-9005-31C048BFC3C2");
		public static readonly Guid InProgressTypeId = Guid.Parse("D097A987-D549-47D0-A83F-1CE12F50AF20");
		public static readonly Guid CompletedTypeId = Guid.Parse("983524E6-AAD5-490B-A6EC-531EC6CD5038");
		public static readonly Guid RemovedTypeId = Guid.Parse("F253ACD9-08BE-449D-9726-4259E6AFB9D9");

		public Guid? TaskStatusTypeId { get; set; }
		public string Name { get; set; }
	}
}
