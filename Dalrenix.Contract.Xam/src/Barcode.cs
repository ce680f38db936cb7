/*
 * Pairs a barcode's text Code with its optional BarcodeFormat.
 */
namespace Dalrenix.Contract.Xam
{
	public class Barcode
	{
		/// <summary>
		/// Nullable, so a Code can be stored without a known format.
		/// </summary>
		public BarcodeFormat? Format { get; set; }

		public string Code { get; set; }
	}
}
