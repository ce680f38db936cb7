/*
 * Formats and parses integers using NumberStyles.Integer. The same formatted text is used for both
 * UI and database.
 */
using System.Globalization;
using Dalrenix.Mobile.Xam.Services;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class IntegerUtil
    {
        public static readonly NumberStyles NUMBER_STYLES = NumberStyles.Integer;

        public static string Format(int? value)
        {
            return value?.ToString(); // Same for UI and DB
        }

        public static bool TryParse(string valueText, out int intValue)
        {
            // Parses with DatabaseService.DB_CULTURE and returns false rather than throwing.
            return int.TryParse(valueText, NUMBER_STYLES, DatabaseService.DB_CULTURE, out intValue);
        }

        public static int? Parse(string valueText)
        {
            // Passes no format provider, so the current culture applies, and invalid or null text
            // throws.
            return int.Parse(valueText, NUMBER_STYLES);
        }
    }
}
