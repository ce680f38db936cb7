/*
 * Platform hook to read the current culture and to set the app's locale.
 */
using System.Globalization;

namespace Dalrenix.Mobile.Xam.Localization
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        void SetLocale(CultureInfo ci);
    }
}
