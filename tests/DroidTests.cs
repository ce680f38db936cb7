// Tests of the Android head on the device stand-in: image scaling, the device's culture and a
// numeric entry's keys.
using Android.Text.Method;
using Android.Widget;
using Dalrenix.Mobile.Xam.Localization;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Dalrenix.Tests
{
	public class DroidTests
	{
		/// <summary>
		/// Makes a single-colour PNG of the given size to feed the image service.
		/// </summary>
		static byte[] Png(int width, int height)
		{
			using var bitmap = new SKBitmap(width, height);
			bitmap.Erase(SKColors.CornflowerBlue);
			using var image = SKImage.FromBitmap(bitmap);
			return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
		}

		[Fact]
		public void ImageServiceScalesALargeImageDownAndLeavesASmallOne()
		{
			using var h = AppHarness.StartDevice();
			var images = DependencyService.Get<IImageService>();

			// Fitting 4000x3000 into 1024x1024 keeps the 4:3 ratio. The scale is 1024 / 4000 =
			// 0.256, and 3000 × 0.256 = 768.
			using var scaled = SKBitmap.Decode(images.ScaleImage(Png(4000, 3000), 1024, 1024));
			Assert.Equal((1024, 768), (scaled.Width, scaled.Height));

			byte[] small = Png(300, 200);
			// Assert.Same requires the very same array back: an image already inside the bounds is
			// not re-encoded.
			Assert.Same(small, images.ScaleImage(small, 1024, 1024));
		}

		[Fact]
		public void LocalizeGivesTheDevicesCulture()
		{
			using var h = AppHarness.StartDevice();
			var localize = DependencyService.Get<ILocalize>();
			// Locale.Default is process-wide, so it is saved here and restored in the finally
			// block.
			var deviceLocale = Java.Util.Locale.Default;
			try
			{
				Java.Util.Locale.Default = new Java.Util.Locale("de", "CH");
				Assert.Equal("de-CH", localize.GetCurrentCultureInfo().Name);
				// Android tags .NET lacks map to the nearest culture.
				Java.Util.Locale.Default = new Java.Util.Locale("ms", "MY");
				// The expected name keeps only the language and drops the region.
				Assert.Equal("ms", localize.GetCurrentCultureInfo().Name);
				// Java keeps the old code "in" for Indonesian, while the expected culture name
				// uses "id".
				Java.Util.Locale.Default = new Java.Util.Locale("in", "ID");
				Assert.Equal("id-ID", localize.GetCurrentCultureInfo().Name);
			}
			finally
			{
				Java.Util.Locale.Default = deviceLocale;
			}
		}

		[Fact]
		public void ANumericEntryTakesAPointOrACommaAsTheDecimalSeparator()
		{
			using var h = AppHarness.StartDevice();
			// The renderer type is looked up by name in the Android head's assembly and built with
			// the application context.
			var renderer = (ViewRenderer<Entry, EditText>)System.Activator.CreateInstance(
				typeof(Dalrenix.Mobile.Xam.Droid.MainActivity).Assembly.GetType("Dalrenix.Mobile.Xam.Droid.Renderers.EntryCustomRenderer"), Android.App.Application.Context);
			// Setting an Entry with the numeric keyboard makes the renderer configure its native
			// EditText.
			renderer.SetElement(new Entry { Keyboard = Keyboard.Numeric });
			// The accepted characters are compared exactly, order included. Both '.' and ',' are
			// allowed, and '-' allows negative values.
			Assert.Equal("0123456789.,-", Assert.IsType<DigitsKeyListener>(renderer.Control.KeyListener).Accepted);
			Assert.Equal(Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned | Android.Text.InputTypes.NumberFlagDecimal, renderer.Control.InputType);
		}
	}
}
