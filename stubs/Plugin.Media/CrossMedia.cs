// Stand-in for Plugin.Media.CrossMedia. The camera and gallery are the device's: the picture the
// user takes or picks next is an image file chosen beforehand (NextPicture); none chosen means the
// user cancelled. The returned file is a copy in the device's data folder, sized (PhotoSize.Custom
// percent) and compressed as the options say, with SkiaSharp.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;
using Xamarin.Essentials;

namespace Plugin.Media
{
	public static class CrossMedia
	{
		public static IMedia Current { get; } = new Media();

		/// <summary>Path of the image the user takes or picks next; used once.</summary>
		public static string NextPicture { get => _next; set => _next = value; }
		static string _next;

		class Media : IMedia
		{
			public Task<bool> Initialize() => Task.FromResult(true);

			public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default)
			{
				options = options ?? new PickMediaOptions();
				return Task.FromResult(CopyNextPicture(Path.Combine(DeviceState.DataFolder, "cache"), null, false,
					options.PhotoSize == PhotoSize.Custom ? options.CustomPhotoSize : 100, options.CompressionQuality));
			}

			public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default)
			{
				string dir = Path.Combine(DeviceState.DataFolder, "Pictures");
				string name = string.IsNullOrWhiteSpace(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
				if (Path.GetExtension(name) == "")
					name += ".jpg";
				// The camera's shot is always a JPEG.
				return Task.FromResult(CopyNextPicture(dir, name, true,
					options.PhotoSize == PhotoSize.Custom ? options.CustomPhotoSize : 100, options.CompressionQuality));
			}

			static MediaFile CopyNextPicture(string dir, string name, bool jpeg, int percent, int quality)
			{
				string source = Interlocked.Exchange(ref _next, null);
				if (source == null)
					return null;
				name = name ?? Path.GetFileName(source);
				Directory.CreateDirectory(dir);
				string path = Path.Combine(dir, name);
				// An existing file of that name gets a numbered sibling, as the camera app does.
				for (int i = 1; File.Exists(path); i++)
					path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name));

				using (var codec = SKCodec.Create(source))
				{
					if (codec == null || (!jpeg && percent >= 100 && quality >= 100))
					{
						File.Copy(source, path);
						return new MediaFile(path);
					}
					var format = !jpeg && (codec.EncodedFormat == SKEncodedImageFormat.Png || codec.EncodedFormat == SKEncodedImageFormat.Webp) ? codec.EncodedFormat : SKEncodedImageFormat.Jpeg;
					using (var bitmap = SKBitmap.Decode(codec))
					using (var sized = percent < 100
						? bitmap.Resize(new SKImageInfo(Math.Max(1, bitmap.Width * percent / 100), Math.Max(1, bitmap.Height * percent / 100)), new SKSamplingOptions(SKFilterMode.Linear))
						: bitmap.Copy())
					using (var data = sized.Encode(format, quality))
					using (var file = File.Create(path))
						data.SaveTo(file);
				}
				return new MediaFile(path);
			}
		}
	}
}
