/*
 * Static helpers that format file sizes, test MIME types for images, and turn dates into display,
 * ISO and offset-shifted forms. The format constants are shared by the display and ISO methods.
 * The string overloads parse with DateTime.TryParse and return the input unchanged when parsing
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrenix.Contract.Xam
{
    public class Utilities
    {
        public const string DateISOFormat = "yyyy-MM-dd";
        public const string DateDisplayFormat = "MM/dd/yyyy";
        public const string DateTimeDisplayFormat = "MM/dd/yyyy h:mm tt";

        /// <summary>
        /// Each index is the power of 1024 for that unit, so sizes past PB still print in PB.
        /// </summary>
        private static readonly string[] _unitLabels = new[] { "B", "KB", "MB", "GB", "TB", "PB" };
        private const int _magnitudeBase = 1024;

        public static string FileSizeToString(long bytes, int precision = 1)
        {
            // Zero is special-cased because Log(0) is negative infinity. For example, 1536 bytes
            // gives a base-1024 log of about 1.06, floor 1, divider 1024, so the result is 1.5 KB
            // at precision 1.
            var magnitude = bytes == 0 ? 0 : Math.Min((int)Math.Floor(Math.Log(bytes, _magnitudeBase)), _unitLabels.Length - 1);
            var divider = Math.Pow(_magnitudeBase, magnitude);
            // The N format uses the current culture's group separator, so 1023 bytes prints as
            // 1,023.0 B in an en-US culture.
            return (bytes / divider).ToString("N" + precision) + " " + _unitLabels[magnitude];
        }

        public static bool IsImage(string mimeType)
        {
            // Matches only the lower-case prefix. A null mimeType throws.
            return mimeType.StartsWith("image/");
        }

        public static string FormatDateForDisplay(string dateStr)
        {
            DateTime date;
            if (DateTime.TryParse(dateStr, out date))
            {
                return FormatDateForDisplay(date);
            }
            // Unparseable text comes back as it was given, not as an error.
            return dateStr;
        }

        public static string FormatDateForDisplay(DateTime date)
        {
            // In .NET custom formats, "/" is replaced by the current culture's date separator.
            return date.ToString(DateDisplayFormat);
        }

        public static string FormatDateTimeForDisplay(string dateStr)
        {
            DateTime date;
            if (DateTime.TryParse(dateStr, out date))
            {
                return FormatDateTimeForDisplay(date);
            }
            return dateStr;
        }

        public static string FormatDateTimeForDisplay(DateTime date)
        {
            // The h and tt specifiers give a 12-hour clock with a designator, so 14:05 prints as
            // 2:05 PM.
            return date.ToString(DateTimeDisplayFormat);
        }

        public static string DateToUniversalISOString(DateTime? dateTime)
        {
            if (dateTime == null)
            {
                return null;
            }
            // Writes only the date part and does not convert the value to UTC first.
            return dateTime.Value.ToString(DateISOFormat);
        }

        public static string DateTimeToUniversalISOString(DateTime? dateTime)
        {
            if (dateTime == null)
            {
                return null;
            }
            // ToUniversalTime treats an Unspecified kind as local. The round-trip "o" format of a
            // Utc value ends in Z.
            return dateTime.Value.ToUniversalTime().ToString("o");
        }

        public static string ConvertUtcDateToLocalDateString(DateTime? utcDateTime, int? timeZoneOffset)
        {
            if (!utcDateTime.HasValue)
            {
                return string.Empty;
            }
            // SpecifyKind is needed because the constructor rejects a Utc or Local kind whose
            // offset does not match. The offset is in minutes and null means 0. For example, 10:00
            // at -300 gives UTC 15:00.
            var date = new DateTimeOffset(
                DateTime.SpecifyKind(utcDateTime.Value, DateTimeKind.Unspecified)
                , new TimeSpan(0, timeZoneOffset.GetValueOrDefault(), 0)
                );
            // With no format given, this uses the current culture's general date and time pattern.
            return date.UtcDateTime.ToString();
        }

        public static DateTime? ConvertUtcDateToLocalDate(DateTime? utcDateTime, int? timeZoneOffset)
        {
            if (!utcDateTime.HasValue)
            {
                return null;
            }
            var date = new DateTimeOffset(
                DateTime.SpecifyKind(utcDateTime.Value, DateTimeKind.Unspecified)
                , new TimeSpan(0, timeZoneOffset.GetValueOrDefault(), 0)
                );
            // Keeps the UTC ticks but labels them Local, so the 15:00 from the example above reads
            // as a local time.
            return new DateTime(date.UtcDateTime.Ticks, DateTimeKind.Local);
        }
    }
}
