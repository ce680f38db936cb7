/*
 * Base class for the entity types here. It adds a source-system id, the owning CompanyId, and who
 * created and last changed the record, when, and from which machine.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class DalrenixXamarinEntity
	{
		public string SourceSystemId { get; set; }

		/// <summary>
		/// Non-nullable, so it holds Guid.Empty when it is not set.
		/// </summary>
		public Guid CompanyId { get; set; }

		public DateTime? CreateDate { get; set; }
		public String CreateUser { get; set; }
		public String CreateMachine { get; set; }
		public DateTime? LastModifiedDate { get; set; }
		public String LastModifiedUser { get; set; }
		public String LastModifiedMachine { get; set; }
	}
}
