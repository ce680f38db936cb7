/*
 * Links one Asset to one MeasurementType and holds per-asset limits for its values: numeric
 * MinValue and MaxValue, text MinLength and MaxLength, plus a label, display order, frequency, and
 * due and last-value dates.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class AssetMeasurementType : DalrenixXamarinEntity
	{
		public Guid? AssetMeasurementTypeId { get; set; }
		public Asset Asset { get; set; }
		public MeasurementType MeasurementType { get; set; }
		public string Label { get; set; }
		public decimal? MinValue { get; set; }
		public decimal? MaxValue { get; set; }
		public int? MinLength { get; set; }
		public int? MaxLength { get; set; }
		public int? DisplayOrder { get; set; }
		public int? FrequencyNeeded { get; set; }
		public DateTime? ValueNeededDate { get; set; }
		public DateTime? LastValueDate { get; set; }
	}
}
