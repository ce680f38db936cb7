/*
 * Downscales encoded image bytes to fit within a maximum width and height, keeping the aspect
 * ratio and returning PNG bytes, or the original bytes when no shrinking is needed.
 */
using System;
using System.IO;

using Android.Graphics;

using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(ImageService))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    public class ImageService : IImageService
    {
        public byte[] ScaleImage(byte[] imageData, int maxWidth, int maxHeight)
        {
            var image = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);

            double widthFactor = (double)maxWidth / image.Width;
            double heightFactor = (double)maxHeight / image.Height;
            // The smaller factor makes both sides fit; e.g. 4000x3000 into 1000x1000 gives 0.25
            // and 0.333, so 0.25 and a 1000x750 result.
            double resizeFactor = Math.Min(widthFactor, heightFactor);

            if (resizeFactor >= 1.0) // Don't allow the image to be enlarged
            {
                image.Recycle();
                return imageData;
            }

            int newWidth = (int)Math.Round(image.Width * resizeFactor);
            int newHeight = (int)Math.Round(image.Height * resizeFactor);

            var newImage = Bitmap.CreateScaledBitmap(image, newWidth, newHeight, true);
            image.Recycle();

            using (MemoryStream ms = new MemoryStream())
            {
                newImage.Compress(Bitmap.CompressFormat.Png, 100, ms);
                newImage.Recycle();
                return ms.ToArray();
            }
        }
    }
}
