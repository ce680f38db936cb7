/*
 * Describes an asset that sits in a tree through ParentAsset, belongs to an AssetType and
 * AssetGroup, and carries a location as WellKnownText plus an optional Barcode.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Asset : DalrenixXamarinEntity
	{
		public Guid? AssetId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int? DisplayOrder { get; set; }
		public AssetType AssetType { get; set; }
		public AssetGroup AssetGroup { get; set; }
		public Asset ParentAsset { get; set; }
		public string WellKnownText { get; set; }
		public Barcode Barcode { get; set; }
		public DateTime? FormValueNeededDate { get; set; }
		public DateTime? MeasurementValueNeededDate { get; set; }
		/// <summary>
		/// A flag stored on its own; nothing here derives it from other assets.
		/// </summary>
		public bool HasChildren { get; set; }
	}
}
