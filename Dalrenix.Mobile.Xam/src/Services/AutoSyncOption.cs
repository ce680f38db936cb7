/*
 * Setting for when automatic sync may run: off, on Wi-Fi only, or on Wi-Fi and cellular.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    public enum AutoSyncOption
    {
        Off,
        WifiOnly,
        WifiAndCellular
    }
}
