/*
 * Records one measured value for an Asset and MeasurementType as text, with its effective date, a
 * location in WellKnownText, and a validity flag with message.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Measurement : DalrenixXamarinEntity
	{
		public Guid? MeasurementId { get; set; }
		public Asset Asset { get; set; }
		public string ValueText { get; set; }
		public DateTime? EffectiveDate { get; set; }
		public string WellKnownText { get; set; }
		public MeasurementType MeasurementType { get; set; }
		public bool IsValid { get; set; }
		public string IsValidMessage { get; set; }

	}
}
