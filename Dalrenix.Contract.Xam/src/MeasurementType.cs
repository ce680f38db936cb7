/*
 * Defines a kind of measurement for an AssetType: its data type and unit, numeric and length
 * limits, optional valid values, how often and when a value is needed, and whether it accumulates.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	public class MeasurementType : DalrenixXamarinEntity
	{
		public Guid? MeasurementTypeId { get; set; }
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
		public int? FrequencyNeeded { get; set; }
		public DateTime? ValueNeededDate { get; set; }
		public bool IsAccumulator { get; set; }
	}
}
