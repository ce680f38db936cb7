/*
 * Describes a customer company with its name, time zone string, storage used, billing customer id
 * and Plan.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Company : DalrenixXamarinEntity
	{
		/// <summary>
		/// This nullable CompanyId hides the non-nullable CompanyId inherited from
		/// DalrenixXamarinEntity.
		/// </summary>
		public Guid? CompanyId { get; set; }
		public String Name { get; set; }
		public String TimeZone { get; set; }
		public Int64 StorageUsed { get; set; }
		public String StripeCustomerId { get; set; }
		public Plan Plan { get; set; }
	}
}
