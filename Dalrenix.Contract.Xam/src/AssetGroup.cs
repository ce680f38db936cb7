/*
 * Describes a group of assets that can nest under ParentGroup, with a DisplayOrder and the dates
 * when form and measurement values are next needed.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class AssetGroup : DalrenixXamarinEntity
	{
		public Guid? AssetGroupId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public AssetGroup ParentGroup { get; set; }
		public int? DisplayOrder { get; set; }
		public DateTime? FormValueNeededDate { get; set; }
		public DateTime? MeasurementValueNeededDate { get; set; }
	}
}
