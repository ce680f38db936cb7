/*
 * A Task with an added revision id, a revision number and the last editor's full name.
 */
using System;
using System.Threading.Tasks;

namespace Dalrenix.Contract.Xam
{
	public class TaskRevision : Task
	{
		public Guid? TaskRevisionId { get; set; }
		public int? Revision { get; set; }
		public string LastModifiedUserFullName { get; set; }
	}
}
