/*
 * Converts decimals between three forms: UI text in the current culture, database text in
 * DatabaseService.DB_CULTURE, and decimal values. User input is normalized by turning every comma
 * and dot into the DB culture's decimal separator, then parsed with the DB culture and
 * NUMBER_STYLES. Formatting uses ToString, with a fixed-point "F" format when a precision is
 * given. The string overloads return null for null or blank text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dalrenix.Mobile.Xam.Services;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class DecimalUtil
    {
        /// <summary>
        /// Allows a decimal point, a leading sign and surrounding whitespace, but no thousands
        /// separators or exponent.
        /// </summary>
        public static readonly NumberStyles NUMBER_STYLES = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;

        public static string FormatForUi(decimal? value, int? precision = null)
        {
            // A precision of 2 builds the format "F2", so 3.14159 becomes "3.14". A null value
            // yields null in either branch.
            return precision.HasValue
                ? value?.ToString("F" + precision, CultureInfo.CurrentCulture)
                : value?.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Format a decimal string for use in UI (existing value).
        /// Ex.: "221.3" --> "221[.,]3"
        /// </summary>
        public static string FormatForUi(string valueText, int? precision = null)
        {
            if (string.IsNullOrWhiteSpace(valueText))
                return null;

            // This parse uses NumberStyles.Number, which also accepts thousands separators, unlike
            // NUMBER_STYLES. Text that fails to parse gives null.
            if (decimal.TryParse(valueText, NumberStyles.Number, DatabaseService.DB_CULTURE, out var decimalValue))
            {
                return FormatForUi(decimalValue, precision);
            }
            return null;
        }

        public static string FormatForDb(decimal? value, int? precision = null)
        {
            return precision.HasValue
                ? value?.ToString("F" + precision, DatabaseService.DB_CULTURE)
                : value?.ToString(DatabaseService.DB_CULTURE);
        }

        /// <summary>
        /// Format a decimal string for use in database (user input value).
        /// Ex.: "221,3" --> 221.3
        /// </summary>
        public static string FormatForDb(string valueText, int? precision = null)
        {
            if (string.IsNullOrWhiteSpace(valueText))
                return null;

            // Input goes through UI normalization first, so "221,3" and "221.3" both parse to the
            // same value.
            if (TryParseFromUi(valueText, out var decimalValue))
            {
                return FormatForDb(decimalValue, precision);
            }
            return null;
        }

        public static bool TryParseFromUi(string valueText, out decimal decimalValue)
        {
            // Returns false for null text, because the null passes through the conversion
            // unchanged.
            return TryParseFromDb(ConvertUiDecimalToDbDecimal(valueText), out decimalValue);
        }

        public static decimal? ParseFromUi(string valueText)
        {
            // Throws on null or unparseable text rather than returning null, so the result always
            // has a value.
            return ParseFromDb(ConvertUiDecimalToDbDecimal(valueText));
        }

        public static bool TryParseFromDb(string valueText, out decimal decimalValue)
        {
            return decimal.TryParse(valueText, NUMBER_STYLES, DatabaseService.DB_CULTURE, out decimalValue);
        }

        public static decimal? ParseFromDb(string valueText)
        {
            return decimal.Parse(valueText, NUMBER_STYLES, DatabaseService.DB_CULTURE);
        }

        private static string ConvertUiDecimalToDbDecimal(string valueText)
        {
            // Every comma and dot is replaced. "1,234.5" therefore ends up with two decimal
            // separators and fails to parse.
            return valueText == null ? null : Regex.Replace(valueText, @"[,.]", DatabaseService.DB_CULTURE.NumberFormat.NumberDecimalSeparator);
        }
    }
}
