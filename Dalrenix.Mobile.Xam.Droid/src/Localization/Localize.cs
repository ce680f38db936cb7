using System;
using System.Threading;
using System.Globalization;

using Dalrenix.Mobile.Xam.Localization;

[assembly: Xamarin.Forms.Dependency(typeof(Dalrenix.Mobile.Xam.Droid.Localization.Localize))]
namespace Dalrenix.Mobile.Xam.Droid.Localization
{
    /// <summary>
    /// Android ILocalize. It reads the Java default locale and turns it into a .NET CultureInfo,
    /// falling back step by step so a culture is always returned.
    /// </summary>
    public class Localize : ILocalize
    {
        #region ILocalize Interface Members

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            string netLanguage = "en";

            // Java locale strings use underscores while .NET culture names use hyphens.
            var androidLanguage = Java.Util.Locale.Default.ToString().Replace("_", "-"); // turns "en_US" into "en-US"

            netLanguage = AndroidToDotnetLanguage(androidLanguage);

            System.Globalization.CultureInfo ci = null;

            try
            {
                ci = new System.Globalization.CultureInfo(netLanguage);
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    ci = new CultureInfo(ToDotnetFallbackLanguage(new PlatformCulture(netLanguage)));
                }
                catch (CultureNotFoundException)
                {
                    // Last resort, so callers never receive null.
                    ci = new System.Globalization.CultureInfo("en");
                }
            }

            return ci;
        }

        string AndroidToDotnetLanguage(string androidLanguage)
        {
            var netLanguage = androidLanguage;

            // Android tags that .NET cannot construct are mapped to the nearest supported name;
            // all others pass through unchanged.
            switch (androidLanguage)
            {
                case "ms-BN":   // "Malaysian (Brunei)" not supported .NET culture
                case "ms-MY":   // "Malaysian (Malaysia)" not supported .NET culture
                case "ms-SG":   // "Malaysian (Singapore)" not supported .NET culture
                    netLanguage = "ms"; // closest supported
                    break;
                case "in-ID":  // "Indonesian (Indonesia)" has different code in  .NET 
                    netLanguage = "id-ID"; // correct code for .NET
                    break;
                case "gsw-CH":  // "Schwiizertüütsch (Swiss German)" not supported .NET culture
                    netLanguage = "de-CH"; // closest supported
                    break;
            }

            return netLanguage;
        }

        string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            var netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two chars, usually);

            switch (platCulture.LanguageCode)
            {
                case "gsw":
                    netLanguage = "de-CH"; // equivalent to German (Switzerland) for this app
                    break;
            }

            return netLanguage;
        }

        #endregion
    }
}
