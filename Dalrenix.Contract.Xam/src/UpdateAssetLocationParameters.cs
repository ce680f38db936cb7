/*
 * Carries an AssetId and a new location as WellKnownText text.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class UpdateAssetLocationParameters
	{
		public Guid AssetId { get; set; }
		public string WellKnownText { get; set; }
	}
}
