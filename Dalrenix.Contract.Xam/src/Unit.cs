/*
 * Describes a unit with a Code and a Description.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class Unit : DalrenixXamarinEntity
	{
		public Guid? UnitId { get; set; }
		public String Code { get; set; }
		public String Description { get; set; }
	}
}
