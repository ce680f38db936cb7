/*
 * Converts whole numbers between pixels and display units, in both directions.
 */
namespace Dalrenix.Mobile.Xam.Utilities
{
    public interface IDisplayUnitConverter
    {
        int ToDisplayUnit(int pixels);

        int ToPixels(int displayUnits);
    }
}
