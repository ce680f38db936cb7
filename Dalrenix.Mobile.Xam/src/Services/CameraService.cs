// Pictures from the device's gallery or camera, sized and compressed as the user's settings say.
using System.Threading.Tasks;

using Plugin.Media;
using Plugin.Media.Abstractions;

namespace Dalrenix.Mobile.Xam.Services
{
    public static class CameraService
    {
        /// <summary>
        /// Returns null when the user cancels.
        /// </summary>
        public static async Task<MediaFile> SelectPicture()
        {
            await CrossMedia.Current.Initialize();
            return await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
            {
                PhotoSize = PhotoSize.Custom,
                CustomPhotoSize = SettingsService.CameraResolution,
                CompressionQuality = SettingsService.CameraCompression
            });
        }

        /// <summary>
        /// The picture is stored under fileName; returns null when the user cancels.
        /// </summary>
        public static async Task<MediaFile> TakePicture(string fileName)
        {
            await CrossMedia.Current.Initialize();
            return await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Name = fileName,
                PhotoSize = PhotoSize.Custom,
                CustomPhotoSize = SettingsService.CameraResolution,
                CompressionQuality = SettingsService.CameraCompression
            });
        }
    }
}
