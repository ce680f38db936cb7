/*
 * Platform-supplied flag saying whether the device clock uses 24-hour format.
 */
namespace Dalrenix.Mobile.Xam
{
    public interface IPlatformDeviceInfo
    {
        bool Is24HourFormat { get; }
    }
}
