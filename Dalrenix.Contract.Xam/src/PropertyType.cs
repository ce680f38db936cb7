/*
 * Defines a kind of asset property for an AssetType, with its data type and unit, numeric and
 * length limits, and an optional list of valid values.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	public class PropertyType : DalrenixXamarinEntity
	{
		public Guid? PropertyTypeId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public AssetType AssetType { get; set; }
		public DataType DataType { get; set; }
		public Unit Unit { get; set; }
		public decimal? MinValue { get; set; }
		public decimal? MaxValue { get; set; }
		public int? MinLength { get; set; }
		public int? MaxLength { get; set; }
		public bool HasValidValues { get; set; }
		public List<string> ValidValues { get; set; }
	}
}
