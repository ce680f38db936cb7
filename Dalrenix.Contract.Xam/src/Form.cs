/*
 * Records one filled-in form: the Asset and FormType it belongs to, its effective date, a location
 * as WellKnownText, and its FormFieldValue entries.
 */
using System;
using System.Collections.Generic;

namespace Dalrenix.Contract.Xam
{
	public class Form : DalrenixXamarinEntity
	{
        public Guid? FormId { get; set; }
        public Asset Asset { get; set; }
        public FormType FormType { get; set; }
        public DateTime? EffectiveDate { get; set; }
        public string WellKnownText { get; set; }
        public virtual List<FormFieldValue> Values { get; set; }
    }
}
