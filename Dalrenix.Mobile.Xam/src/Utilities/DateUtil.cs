/*
 * Formats and parses date-only values, using the current culture's short date pattern for display
 * and the exact "yyyy-MM-dd" pattern for database text. ShortMonthDayFormat derives a pattern
 * without the year from the same short date pattern. DateTimeUtil reuses ShortDateFormat for its
 * own display strings.
 */
using System;
using System.Globalization;
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class DateUtil
    {
        /// <summary>
        /// Splits the short date pattern on the culture's date separator, keeps only the parts
        /// without "y", and rejoins them. For example, "M/d/yyyy" with "/" gives "M/d", and
        /// "dd.MM.yyyy" with "." gives "dd.MM". If the separator does not occur, the whole pattern
        /// is one part, so a pattern containing a year yields an empty string.
        /// </summary>
        public static string ShortMonthDayFormat
        {
            get
            {
                var parts = ShortDateFormat.Split(new string[] { DateTimeFormatInfo.CurrentInfo.DateSeparator }, StringSplitOptions.RemoveEmptyEntries);
                string monthDayFormat = "";
                foreach (var part in parts)
                {
                    if (!part.Contains("y"))
                    {
                        if (!string.IsNullOrEmpty(monthDayFormat))
                            monthDayFormat += DateTimeFormatInfo.CurrentInfo.DateSeparator;

                        monthDayFormat += part;
                    }
                }

                return monthDayFormat;
            }
        }

        public static string ShortDateFormat
        {
            get
            {
                return DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            }
        }

        public static string FormatForUi(string dateStr)
        {
            if (DateTime.TryParse(dateStr, out DateTime date))
                return FormatForUi(date);
            else
                return null;
        }

        public static string FormatForUi(DateTime? date)
        {
            if (date == null)
                return null;

            return date.Value.ToString(ShortDateFormat);
        }

        public static string FormatForDb(string dateStr)
        {
            if (DateTime.TryParse(dateStr, out DateTime date))
                return FormatForDb(date);
            else
                return null;
        }

        public static string FormatForDb(DateTime? date)
        {
            if (date == null)
                return null;
            return Dalrenix.Contract.Xam.Utilities.DateToUniversalISOString(DateTime.Parse(date.Value.ToString()));
        }

        #region Parsing

        /// <summary>
        /// Succeeds only when the whole text matches the culture's short date pattern. Otherwise it
        /// returns false and dateValue is the default value.
        /// </summary>
        public static bool TryParseFromUi(string valueText, out DateTime dateValue)
        {
            return DateTime.TryParseExact(valueText, ShortDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue);
        }

        /// <summary>
        /// Month and day must be zero-padded to two digits, and any time part makes parsing fail.
        /// </summary>
        public static bool TryParseFromDb(string valueText, out DateTime dateValue)
        {
            return DateTime.TryParseExact(valueText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateValue);
        }

        /// <summary>
        /// Throws FormatException on a mismatch instead of returning null. A returned value is
        /// never null despite the nullable type.
        /// </summary>
        public static DateTime? ParseFromUi(string valueText)
        {
            return DateTime.ParseExact(valueText, ShortDateFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime? ParseFromDb(string valueText)
        {
            return DateTime.ParseExact(valueText, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
