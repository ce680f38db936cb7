// A platform locale identifier split into language and locale codes, for Localize's fallbacks.
using System;

namespace Dalrenix.Mobile.Xam.Droid.Localization
{
    /// <summary>
    /// A platform locale identifier split into its parts: "gsw-CH" gives LanguageCode "gsw" and
    /// LocaleCode "CH". Underscores are read as hyphens.
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            if (String.IsNullOrEmpty(platformCultureString))
                throw new ArgumentException("Expected culture identifier", nameof(platformCultureString));

            PlatformString = platformCultureString.Replace("_", "-");
            var dashIndex = PlatformString.IndexOf("-", StringComparison.Ordinal);
            if (dashIndex > 0)
            {
                var parts = PlatformString.Split('-');
                LanguageCode = parts[0];
                LocaleCode = parts[1];
            }
            else
            {
                LanguageCode = PlatformString;
                LocaleCode = "";
            }
        }

        public string PlatformString { get; }
        public string LanguageCode { get; }
        public string LocaleCode { get; }

        public override string ToString() => PlatformString;
    }
}
