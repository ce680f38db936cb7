/*
 * Does for doubles what DecimalUtil does for decimals. It formats with the current culture for UI
 * or DatabaseService.DB_CULTURE for storage, using an optional "F" precision. It parses only
 * database text, using DecimalUtil.NUMBER_STYLES.
 */
using System.Globalization;
using Dalrenix.Mobile.Xam.Services;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class DoubleUtil
    {
        public static string FormatForUi(double? value, int? precision = null)
        {
            return precision.HasValue
                ? value?.ToString("F" + precision, CultureInfo.CurrentCulture)
                : value?.ToString(CultureInfo.CurrentCulture);
        }

        public static string FormatForDb(double? value, int? precision = null)
        {
            return precision.HasValue
                ? value?.ToString("F" + precision, DatabaseService.DB_CULTURE)
                : value?.ToString(DatabaseService.DB_CULTURE);
        }

        public static bool TryParseFromDb(string valueText, out double doubleValue)
        {
            // Returns false instead of throwing on null or invalid text.
            return double.TryParse(valueText, DecimalUtil.NUMBER_STYLES, DatabaseService.DB_CULTURE, out doubleValue);
        }

        public static double? ParseFromDb(string valueText)
        {
            // Throws on null or invalid text, so the nullable result always has a value.
            return double.Parse(valueText, DecimalUtil.NUMBER_STYLES, DatabaseService.DB_CULTURE);
        }
    }
}
