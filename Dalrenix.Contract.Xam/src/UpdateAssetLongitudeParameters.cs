/*
 * Carries an AssetId and a new Longitude value as a double.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class UpdateAssetLongitudeParameters
	{
		public Guid AssetId { get; set; }
		public double Longitude { get; set; }
	}
}
