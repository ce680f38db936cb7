/*
 * Units that distances can be shown in, from meters through furlongs.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    public enum DistanceDisplayUnit
    {
        Meters,
        Kilometers,
        Feet,
        Yards,
        Miles,
        Furlongs
    }
}
