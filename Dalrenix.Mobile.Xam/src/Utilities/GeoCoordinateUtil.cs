/*
 * Holds a point as a decimal latitude/longitude pair and converts it to and from text of the form
 * "POINT (longitude latitude)". Formatting hands each number to DecimalUtil, with either the UI or
 * the DB culture. Parsing takes the text between the parentheses using POINT_REGEX and splits it
 * on single spaces. The first token is read as longitude and the second as latitude.
 */
using System.Text.RegularExpressions;

namespace Dalrenix.Mobile.Xam.Utilities
{
    /// <summary>
    /// Deriving from Tuple gives value equality and hashing over both coordinates.
    /// </summary>
    public class GeoCoordinate : System.Tuple<decimal, decimal>
    {
        public GeoCoordinate(decimal latitude, decimal longitude) : base(latitude, longitude)
        {
        }

        public decimal Latitude => Item1;

        public decimal Longitude => Item2;
    }

    public static class GeoCoordinateUtil
    {
        /// <summary>
        /// The match ignores case, allows an optional space after POINT, and captures greedily up
        /// to the last closing parenthesis.
        /// </summary>
        private static readonly Regex POINT_REGEX = new Regex(@"POINT ?\((.*)\)", RegexOptions.IgnoreCase);

        public static string FormatForDb(GeoCoordinate value)
        {
            return Format(value, false);
        }

        public static string FormatForUi(GeoCoordinate value)
        {
            return Format(value, true);
        }

        public static GeoCoordinate ParseFromDb(string valueText)
        {
            return Parse(valueText, false);
        }

        public static GeoCoordinate ParseFromUi(string valueText)
        {
            return Parse(valueText, true);
        }

        public static string Format(GeoCoordinate value, bool isForUi)
        {
            if (value == null)
                return null;

            // For latitude 10.5 and longitude 20.25, the result is "POINT (20.25 10.5)", with each
            // number using the chosen culture's decimal separator.
            var latitudeString = isForUi
                ? DecimalUtil.FormatForUi(value.Latitude)
                : DecimalUtil.FormatForDb(value.Latitude);

            var longitudeString = isForUi
                ? DecimalUtil.FormatForUi(value.Longitude)
                : DecimalUtil.FormatForDb(value.Longitude);

            if (value != null)
                return $"POINT ({longitudeString} {latitudeString})";

            return null;
        }

        private static GeoCoordinate Parse(string valueText, bool isFromUi)
        {
            // Null or empty text, or text with anything other than exactly one match, yields null.
            if (string.IsNullOrEmpty(valueText) || POINT_REGEX.Matches(valueText).Count != 1)
                return null;

            // Only the match is replaced by its captured group; any text outside it stays. Because
            // the split is on a single space, "POINT (1  2)" gives three tokens and so returns
            // null.
            var tokens = POINT_REGEX.Replace(valueText, "$1").Split(' ');
            if (tokens.Length != 2)
                return null;

            decimal? latitude, longitude;
            if (isFromUi) {
                // The first token is the longitude in the text. Unparseable numbers throw rather
                // than returning null.
                longitude = DecimalUtil.ParseFromUi(tokens[0]);
                latitude = DecimalUtil.ParseFromUi(tokens[1]);
            }
            else {
                // Database parsing also throws on numbers it cannot read.
                longitude = DecimalUtil.ParseFromDb(tokens[0]);
                latitude = DecimalUtil.ParseFromDb(tokens[1]);
            }

            if (!latitude.HasValue || !longitude.HasValue)
                return null;

            // Reverse the order of latitude and longitude, because we use 'Longitude Latitude' rather than 'Latitude Longitude'
            return new GeoCoordinate(
                latitude.Value,
                longitude.Value);
        }
    }
}
