/*
 * Rescales encoded image bytes to fit a maximum width and height.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    public interface IImageService
    {
        byte[] ScaleImage(byte[] imageData, int maxWidth, int maxHeight);
    }
}
