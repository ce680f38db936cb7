/*
 * Carries an AssetId and the Barcode to set on that asset.
 */
using System;

namespace Dalrenix.Contract.Xam
{
	public class UpdateAssetBarcodeParameters
	{
		public Guid AssetId { get; set; }
		public Barcode Barcode { get; set; }
	}
}
