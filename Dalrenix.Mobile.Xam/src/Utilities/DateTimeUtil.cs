/*
 * Formats and parses combined date-and-time values for display and storage. Display text joins the
 * current culture's short date pattern from DateUtil with a 12- or 24-hour time pattern chosen
 * from the device setting. Storage strings come from a shared helper after sub-second precision is
 * dropped. Parsing in both directions uses culture-sensitive DateTime.Parse rather than an exact
 * pattern.
 */
using System;
using System.Globalization;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// With ":" as the separator, this gives "H:mm" (14:05) on a 24-hour device and "h:mm tt"
        /// (2:05 PM) otherwise.
        /// </summary>
        public static string TimeFormat
        {
            get
            {
                return MoreDeviceInfo.Is24HourFormat
                    ? "H" + DateTimeFormatInfo.CurrentInfo.TimeSeparator + "mm"
                    : "h" + DateTimeFormatInfo.CurrentInfo.TimeSeparator + "mm tt";
            }
        }

        #region Formatting

        /// <summary>
        /// Text that does not parse returns null rather than throwing.
        /// </summary>
        public static string FormatForUi(string dateStr)
        {
            if (DateTime.TryParse(dateStr, out DateTime date))
                return FormatForUi(date);
            else
                return null;
        }

        /// <summary>
        /// The short date pattern and TimeFormat are joined with a space, so the result follows
        /// both the culture and the device clock setting.
        /// </summary>
        public static string FormatForUi(DateTime? date)
        {
            if (date == null)
                return null;

            return date.Value.ToString(DateUtil.ShortDateFormat) + " " + date.Value.ToString(TimeFormat);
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

            // Stored to the whole second; a UTC time stays as it is, and a local or unspecified one
            // is taken as local.
            return Dalrenix.Contract.Xam.Utilities.DateTimeToUniversalISOString(date.TruncateToSeconds());
        }

        #endregion Formatting

        #region Parsing

        public static bool TryParseFromUi(string valueText, out DateTime dateValue)
        {
            return DateTime.TryParse(valueText, out dateValue);
        }

        public static bool TryParseFromDb(string valueText, out DateTime dateValue)
        {
            return DateTime.TryParse(valueText, out dateValue);
        }

        /// <summary>
        /// Throws FormatException on text that does not parse, which
        /// TaskFieldValidator.ValidateDateTime relies on to report a bad format. A returned value
        /// is never null despite the nullable type.
        /// </summary>
        public static DateTime? ParseFromUi(string valueText)
        {
            return DateTime.Parse(valueText);
        }

        public static DateTime? ParseFromDb(string valueText)
        {
            return DateTime.Parse(valueText);
        }

        #endregion Parsing

        #region ISO Conversion

        /// <summary>
        /// Subtracts the ticks below a whole second, so 12:00:05.750 becomes 12:00:05.000. A null
        /// input returns null.
        /// </summary>
        public static DateTime? TruncateToSeconds(this DateTime? dateTime)
        {
            if (dateTime == null)
                return null;

            return dateTime.GetValueOrDefault().AddTicks(-(dateTime.Value.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Converts without truncating, unlike DateTimeUtil.FormatForDb.
        /// </summary>
        public static string ToUniversalIsoString(this DateTime? dateTime)
        {
            return Dalrenix.Contract.Xam.Utilities.DateTimeToUniversalISOString(dateTime);
        }
        #endregion ISO Conversion
    }
}
