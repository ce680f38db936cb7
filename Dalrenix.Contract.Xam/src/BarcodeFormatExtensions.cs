/*
 * Converts BarcodeFormat values to human-readable names and back again. Both directions share one
 * set of private string constants, so each name is written once and the two methods stay in step.
 * ToDisplayString maps an enum value to its constant through a switch and returns null for any
 * value it does not list. FromDisplayString compares a string against each constant, ignoring
 * case, and returns the matching value or null. A format added to BarcodeFormat needs a new
 * constant, a switch case and an else-if branch before it can round-trip.
 */
using System;

namespace Dalrenix.Contract.Xam
{
    public static class BarcodeFormatExtensions
    {
        /// <summary>
        /// These display names are shared by both methods, so changing one changes both what
        /// ToDisplayString returns and what FromDisplayString accepts.
        /// </summary>
        private const string AztecString = "Aztec";
        private const string CodabarString = "Codabar";
        /// <summary>
        /// The names differ from the enum member names: Code128 shows as "Code 128" and
        /// UPCEANExtension as "UPC/EAN Extension". An explicit table is needed for that reason.
        /// </summary>
        private const string Code128String = "Code 128";
        private const string Code39String = "Code 39";
        private const string Code93String = "Code 93";
        private const string DataMatrixString = "Data Matrix";
        private const string EAN13String = "EAN-13";
        private const string EAN8String = "EAN-8";
        private const string IMbString = "IMb";
        private const string ITFString = "ITF";
        private const string MaxiCodeString = "MaxiCode";
        private const string MSIString = "MSI";
        private const string PDF417String = "PDF417";
        private const string PlesseyString = "Plessey";
        /// <summary>
        /// The casing here matters only for output, because input is matched ignoring case: "qr
        /// CODE" still parses as QRCode.
        /// </summary>
        private const string QRCodeString = "QR code";
        private const string RSS14String = "RSS 14";
        private const string RSSExpandedString = "RSS Expanded";
        private const string UPCAString = "UPC-A";
        private const string UPCEString = "UPC-E";
        private const string UPCEANExtensionString = "UPC/EAN Extension";

        /// <summary>
        /// Extension method on BarcodeFormat that returns the display name of each listed member.
        /// Example: BarcodeFormat.EAN13 gives "EAN-13".
        /// </summary>
        public static string ToDisplayString(this BarcodeFormat format)
        {
            // The code switches on the enum instead of calling format.ToString(), because the
            // display names are not the member names.
            switch (format)
            {
                case BarcodeFormat.Aztec:
                    return AztecString;

                case BarcodeFormat.Codabar:
                    return CodabarString;

                case BarcodeFormat.Code128:
                    return Code128String;

                case BarcodeFormat.Code39:
                    return Code39String;

                case BarcodeFormat.Code93:
                    return Code93String;

                case BarcodeFormat.DataMatrix:
                    return DataMatrixString;

                case BarcodeFormat.EAN13:
                    return EAN13String;

                case BarcodeFormat.EAN8:
                    return EAN8String;

                case BarcodeFormat.IMb:
                    return IMbString;

                case BarcodeFormat.ITF:
                    return ITFString;

                case BarcodeFormat.MaxiCode:
                    return MaxiCodeString;

                case BarcodeFormat.MSI:
                    return MSIString;

                case BarcodeFormat.PDF417:
                    return PDF417String;

                case BarcodeFormat.Plessey:
                    return PlesseyString;

                case BarcodeFormat.QRCode:
                    return QRCodeString;

                case BarcodeFormat.RSS14:
                    return RSS14String;

                case BarcodeFormat.RSSExpanded:
                    return RSSExpandedString;

                case BarcodeFormat.UPCA:
                    return UPCAString;

                case BarcodeFormat.UPCE:
                    return UPCEString;

                case BarcodeFormat.UPCEANExtension:
                    return UPCEANExtensionString;

                // Any value outside the listed cases, such as an integer cast to BarcodeFormat,
                // yields null instead of throwing, so callers must handle a null name.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Extension method on string and the inverse of ToDisplayString. It tests the input
        /// against each constant in turn with StringComparison.OrdinalIgnoreCase and returns the
        /// first match. Example: "ean-8" matches EAN8String and returns BarcodeFormat.EAN8.
        /// </summary>
        public static BarcodeFormat? FromDisplayString(this string displayString)
        {
            // Equals is called on displayString itself, so a null input throws
            // NullReferenceException instead of returning null. The input is not trimmed, so "
            // Aztec" with a leading space does not match.
            if (displayString.Equals(AztecString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.Aztec;
            }
            else if (displayString.Equals(CodabarString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.Codabar;
            }
            else if (displayString.Equals(Code128String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.Code128;
            }
            else if (displayString.Equals(Code39String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.Code39;
            }
            else if (displayString.Equals(Code93String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.Code93;
            }
            else if (displayString.Equals(DataMatrixString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.DataMatrix;
            }
            else if (displayString.Equals(EAN13String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.EAN13;
            }
            else if (displayString.Equals(EAN8String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.EAN8;
            }
            else if (displayString.Equals(IMbString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.IMb;
            }
            else if (displayString.Equals(ITFString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.ITF;
            }
            else if (displayString.Equals(MaxiCodeString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.MaxiCode;
            }
            else if (displayString.Equals(MSIString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.MSI;
            }
            else if (displayString.Equals(PDF417String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.PDF417;
            }
            else if (displayString.Equals(PlesseyString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.Plessey;
            }
            else if (displayString.Equals(QRCodeString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.QRCode;
            }
            else if (displayString.Equals(RSS14String, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.RSS14;
            }
            else if (displayString.Equals(RSSExpandedString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.RSSExpanded;
            }
            else if (displayString.Equals(UPCAString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.UPCA;
            }
            else if (displayString.Equals(UPCEString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.UPCE;
            }
            else if (displayString.Equals(UPCEANExtensionString, StringComparison.OrdinalIgnoreCase))
            {
                return BarcodeFormat.UPCEANExtension;
            }
            else
            {
                // Any unrecognised text yields null rather than a default format, and the nullable
                // return is how callers tell that nothing matched.
                return null;
            }
        }
    }
}
