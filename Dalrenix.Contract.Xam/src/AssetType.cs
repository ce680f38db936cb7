/*
 * Names a kind of asset, with a description and a DisplayColor string.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class AssetType : DalrenixXamarinEntity
	{
		public Guid? AssetTypeId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string DisplayColor { get; set; }
	}
}
