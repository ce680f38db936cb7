/*
 * Carries a MeasurementTypeId and a new ValueNeededDate; AssetId is nullable, so it may be left
 * out.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class UpdateMeasurementTypeValueNeededDateParameters
	{
		public Guid? AssetId { get; set; }
		public Guid MeasurementTypeId { get; set; }
		public DateTime? ValueNeededDate { get; set; }
	}
}
