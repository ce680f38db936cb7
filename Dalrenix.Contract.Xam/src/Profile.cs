/*
 * Groups users under a named profile and lists the AssetGroups that the profile is linked to.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	public class Profile : DalrenixXamarinEntity
	{
		public Guid? ProfileId { get; set; }
		public String Name { get; set; }
		public String Description { get; set; }
		public List<User> Users { get; set; }
		public List<AssetGroup> AssetGroups { get; set; }
	}
}
