/*
 * Lists barcode symbologies, each with an explicit integer value from 0 to 19, so each name always
 * converts to the same number.
 */
namespace Dalrenix.Contract.Xam
{
    public enum BarcodeFormat
    {
        /// <summary>
        /// Values are explicit and consecutive. Reordering or inserting members does not change
        /// them, but editing a value changes the number a name maps to.
        /// </summary>
        Aztec = 0,
        Codabar = 1,
        Code128 = 2,
        Code39 = 3,
        Code93 = 4,
        DataMatrix = 5,
        EAN13 = 6,
        EAN8 = 7,
        IMb = 8,
        ITF = 9,
        MaxiCode = 10,
        MSI = 11,
        PDF417 = 12,
        Plessey = 13,
        QRCode = 14,
        RSS14 = 15,
        RSSExpanded = 16,
        UPCA = 17,
        UPCE = 18,
        UPCEANExtension = 19
    }
}
