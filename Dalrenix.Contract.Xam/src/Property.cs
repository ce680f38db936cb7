/*
 * Records one property value for an Asset as text, typed by PropertyType, with a validity flag and
 * message.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Property : DalrenixXamarinEntity
	{
		public Guid? PropertyId { get; set; }
		public Asset Asset { get; set; }
		public string ValueText { get; set; }
		public PropertyType PropertyType { get; set; }
		public bool IsValid { get; set; }
		public string IsValidMessage { get; set; }
	}
}
