/*
 * Carries an AssetId and a new Latitude value as a double.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class UpdateAssetLatitudeParameters
	{
		public Guid AssetId { get; set; }
		public double Latitude { get; set; }
	}
}
