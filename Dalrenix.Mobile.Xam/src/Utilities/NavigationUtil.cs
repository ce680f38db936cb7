/*
 * Opens the platform map app at a point read from database well-known text, labelled with
 * displayText. It returns null on success. It returns a user-facing message when the text yields
 * no point or when the map launch throws.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Utilities
{
    public static class NavigationUtil
    {
        public static async Task<string> Navigate(string wellKnownText, string displayText)
        {
            var location = GeoCoordinateUtil.ParseFromDb(wellKnownText);
            if (location == null)
                return "This asset does not have a valid location.";

            // Location takes doubles, so both decimal coordinates are converted.
            var latLongLocation = new Location(decimal.ToDouble(location.Latitude), decimal.ToDouble(location.Longitude));
            var mapOptions = new MapLaunchOptions
            {
                NavigationMode = NavigationMode.None,
                Name = displayText
            };

            try
            {
                await Map.OpenAsync(latLongLocation, mapOptions);
                return null;
            }
            catch (Exception)
            {
                return "Dalrenix was unable to navigate to this asset. Please contact support or try again.";
            }
        }
    }
}
