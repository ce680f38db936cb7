// Stand-in for Android.Graphics and Android.Graphics.Drawables (Mono.Android): bitmaps decoded,
// scaled and compressed by SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		public Color(int argb) => ToArgb = argb;
		public int ToArgb { get; }
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		internal SKBitmap Skia { get; private set; }
		internal Bitmap(SKBitmap skia) => Skia = skia;

		public enum CompressFormat { Jpeg, Png, Webp }

		public int Width => Skia.Width;
		public int Height => Skia.Height;

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
			new Bitmap(src.Skia.Resize(new SKImageInfo(dstWidth, dstHeight, src.Skia.ColorType, src.Skia.AlphaType),
				filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest)));

		/// <summary>
		/// This always returns true here, even if encoding fails, whereas Android's Compress
		/// returns false when it cannot write the image.
		/// </summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Webp;
			using var image = SKImage.FromBitmap(Skia);
			using var data = image.Encode(skFormat, quality);
			data.SaveTo(stream);
			return true;
		}

		public void Recycle()
		{
			Skia?.Dispose();
			Skia = null;
		}
	}

	public static class BitmapFactory
	{
		/// <summary>Null when the bytes are no image, as on Android.</summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			var skia = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
			return skia == null ? null : new Bitmap(skia);
		}

		/// <summary>Decodes the app's drawable of that id, packaged beside the app as Resources/drawable/NAME.png.</summary>
		public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id) =>
			new Bitmap(SKBitmap.Decode(Path.Combine(AppContext.BaseDirectory, "Resources", "drawable", DeviceHost.DrawableName(id) + ".png")));
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		internal Drawable(int resourceId) => ResourceId = resourceId;
		internal int ResourceId { get; }
	}
}
