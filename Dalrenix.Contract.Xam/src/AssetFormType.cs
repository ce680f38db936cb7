/*
 * Links one Asset to one FormType, with how often a form is needed, when the next one is due and
 * when the last was recorded.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class AssetFormType : DalrenixXamarinEntity
	{
		public Guid? AssetFormTypeId { get; set; }
		public Asset Asset { get; set; }
		public FormType FormType { get; set; }
		public int? FrequencyNeeded { get; set; }
		public DateTime? ValueNeededDate { get; set; }
		public DateTime? LastValueDate { get; set; }
	}
}
