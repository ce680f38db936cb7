/*
 * Turns a Barcode into a "format:code" string and back, and maps between this app's BarcodeFormat
 * enum and ZXing's. ToString and Parse are a pair with no shared state: Parse(ToString(b)) gives
 * back the same format and code, except that an empty code comes back as null and a barcode with
 * neither part comes back as null. The two ZXing conversions are switch tables over the same
 * twenty pairs, one the reverse of the other, so converting a supported value there and back
 * returns it unchanged.
 */
using System;
using Dalrenix.Contract.Xam;

namespace Dalrenix.Mobile.Xam.Utilities
{
    /// <summary>
    /// Converts barcodes to and from "format:code" strings for storage, and between this app's and
    /// ZXing's format enums.
    /// </summary>
    public static class BarcodeUtil
    {
        /// <summary>
        /// For a barcode with format number 7 and code "ABC" the result is "7:ABC"; a missing
        /// format gives ":ABC".
        /// </summary>
        public static string ToString(Barcode barcode)
        {
            // The format is stored as its enum number; a null barcode gives ":".
            var formatPart = barcode?.Format == null ? "" : ((int)barcode.Format).ToString();
            // A null code and an empty code both leave nothing after the colon, so Parse cannot
            // tell them apart and returns a null Code for either.
            var barcodePart = barcode?.Code == null ? "" : barcode.Code;

            // Exactly one colon is added here; any colons already in the code are kept, which is
            // why Parse splits only at the first one.
            return string.Concat(formatPart, ":", barcodePart);
        }

        public static Barcode Parse(string barcodeString)
        {
            // A null or empty string is rejected before splitting, so Split never runs on null.
            if (string.IsNullOrEmpty(barcodeString))
                return null;

            // The split stops at two parts, so colons inside the code stay in it: "7:A:B" gives
            // format 7 and code "A:B".
            var splitBarcode = barcodeString.Split(new char[] { ':' }, 2);
            // A string with no colon, such as "ABC", yields one part and is rejected here rather
            // than read as a bare code.
            if (splitBarcode.Length < 2)
                return null;

            var formatPart = splitBarcode[0];
            var barcodePart = splitBarcode[1];

            // Any integer is cast to BarcodeFormat without checking that it names a member, so
            // "999:X" gives format 999, which ToZxingFormat would then reject with
            // ArgumentException.
            BarcodeFormat? format = null;
            // A format that is not a number is dropped rather than failing, keeping only the code.
            if (!string.IsNullOrEmpty(formatPart) && int.TryParse(splitBarcode[0], out int formatNumber))
                format = (BarcodeFormat)formatNumber;

            // An empty code part, as in "7:", is stored as null, so the result is a Barcode with
            // only a format.
            var code = string.IsNullOrEmpty(barcodePart) ? null : barcodePart;
            // ":" or a string with no usable part yields null, the reverse of ToString on a null
            // barcode.
            if (code != null || format != null)
                return new Barcode { Format = format, Code = code };
            else
                return null;
        }

        #region Zebra BarcodeFormat Conversion

        /// <summary>
        /// A ZXing format with no case here throws ArgumentException.
        /// </summary>
        public static BarcodeFormat FromZxingFormat(ZXing.BarcodeFormat zxingFormat)
        {
            // Each ZXing value below maps to the app member of the matching name; ToZxingFormat
            // holds the same twenty pairs reversed, and a value added to one switch needs its
            // partner in the other to keep round trips working.
            switch (zxingFormat)
            {
                case ZXing.BarcodeFormat.AZTEC:
                    return BarcodeFormat.Aztec;
                case ZXing.BarcodeFormat.CODABAR:
                    return BarcodeFormat.Codabar;
                case ZXing.BarcodeFormat.CODE_128:
                    return BarcodeFormat.Code128;
                case ZXing.BarcodeFormat.CODE_39:
                    return BarcodeFormat.Code39;
                case ZXing.BarcodeFormat.CODE_93:
                    return BarcodeFormat.Code93;
                case ZXing.BarcodeFormat.DATA_MATRIX:
                    return BarcodeFormat.DataMatrix;
                case ZXing.BarcodeFormat.EAN_13:
                    return BarcodeFormat.EAN13;
                case ZXing.BarcodeFormat.EAN_8:
                    return BarcodeFormat.EAN8;
                case ZXing.BarcodeFormat.IMB:
                    return BarcodeFormat.IMb;
                case ZXing.BarcodeFormat.ITF:
                    return BarcodeFormat.ITF;
                case ZXing.BarcodeFormat.MAXICODE:
                    return BarcodeFormat.MaxiCode;
                case ZXing.BarcodeFormat.MSI:
                    return BarcodeFormat.MSI;
                case ZXing.BarcodeFormat.PDF_417:
                    return BarcodeFormat.PDF417;
                case ZXing.BarcodeFormat.PLESSEY:
                    return BarcodeFormat.Plessey;
                case ZXing.BarcodeFormat.QR_CODE:
                    return BarcodeFormat.QRCode;
                case ZXing.BarcodeFormat.RSS_14:
                    return BarcodeFormat.RSS14;
                case ZXing.BarcodeFormat.RSS_EXPANDED:
                    return BarcodeFormat.RSSExpanded;
                case ZXing.BarcodeFormat.UPC_A:
                    return BarcodeFormat.UPCA;
                case ZXing.BarcodeFormat.UPC_E:
                    return BarcodeFormat.UPCE;
                case ZXing.BarcodeFormat.UPC_EAN_EXTENSION:
                    return BarcodeFormat.UPCEANExtension;
                default:
                    // The message carries the enum's name, or its number when the value has no
                    // name, so callers can log which format was met.
                    throw new ArgumentException("Unsupported barcode format: " + zxingFormat.ToString());
            }
        }

        /// <summary>
        /// The reverse mapping of FromZxingFormat; any value with no case throws ArgumentException.
        /// </summary>
        public static ZXing.BarcodeFormat ToZxingFormat(BarcodeFormat format)
        {
            // Besides members with no case, this default also catches numbers from Parse's
            // unchecked cast that match no BarcodeFormat member.
            switch (format)
            {
                case BarcodeFormat.Aztec:
                    return ZXing.BarcodeFormat.AZTEC;
                case BarcodeFormat.Codabar:
                    return ZXing.BarcodeFormat.CODABAR;
                case BarcodeFormat.Code128:
                    return ZXing.BarcodeFormat.CODE_128;
                case BarcodeFormat.Code39:
                    return ZXing.BarcodeFormat.CODE_39;
                case BarcodeFormat.Code93:
                    return ZXing.BarcodeFormat.CODE_93;
                case BarcodeFormat.DataMatrix:
                    return ZXing.BarcodeFormat.DATA_MATRIX;
                case BarcodeFormat.EAN13:
                    return ZXing.BarcodeFormat.EAN_13;
                case BarcodeFormat.EAN8:
                    return ZXing.BarcodeFormat.EAN_8;
                case BarcodeFormat.IMb:
                    return ZXing.BarcodeFormat.IMB;
                case BarcodeFormat.ITF:
                    return ZXing.BarcodeFormat.ITF;
                case BarcodeFormat.MaxiCode:
                    return ZXing.BarcodeFormat.MAXICODE;
                case BarcodeFormat.MSI:
                    return ZXing.BarcodeFormat.MSI;
                case BarcodeFormat.PDF417:
                    return ZXing.BarcodeFormat.PDF_417;
                case BarcodeFormat.Plessey:
                    return ZXing.BarcodeFormat.PLESSEY;
                case BarcodeFormat.QRCode:
                    return ZXing.BarcodeFormat.QR_CODE;
                case BarcodeFormat.RSS14:
                    return ZXing.BarcodeFormat.RSS_14;
                case BarcodeFormat.RSSExpanded:
                    return ZXing.BarcodeFormat.RSS_EXPANDED;
                case BarcodeFormat.UPCA:
                    return ZXing.BarcodeFormat.UPC_A;
                case BarcodeFormat.UPCE:
                    return ZXing.BarcodeFormat.UPC_E;
                case BarcodeFormat.UPCEANExtension:
                    return ZXing.BarcodeFormat.UPC_EAN_EXTENSION;
                default:
                    // format.ToString() prints the number for such undefined values, for example
                    // "Unsupported barcode format: 999".
                    throw new ArgumentException("Unsupported barcode format: " + format.ToString());
            }
        }

        #endregion
    }
}
