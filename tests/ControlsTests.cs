// Tests through the running app: the sign-in entries' action keys, the QR scan of the
// service address, MainPage's Scan and Tasks items and a DateTime measurement's time picker.
using System;
using System.Linq;
using System.Reflection;
using Android.Views.InputMethods;
using Android.Widget;
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.UiComponents;
using Dalrenix.Mobile.Xam.UiComponents.BarcodeScanner;
using Dalrenix.Tests.Harness;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using ZXingScannerView = ZXing.Net.Mobile.Forms.ZXingScannerView;

namespace Dalrenix.Tests
{
	public class ControlsTests : IDisposable
	{
		static readonly Guid TankId = new Guid("30000000-0000-0000-0000-000000000003");
		static readonly Guid InspectedTypeId = new Guid("40000000-0000-0000-0000-000000000009");

		// The tank gets a barcode and a DateTime measurement type "Inspected", made from its Level type;
		// the motor gets the pump's code in another format.
		readonly ServerHarness _server = new ServerHarness(d =>
		{
			d.Assets.Single(a => a.Name == "Motor M-101").Barcode = new Barcode { Code = "P-101", Format = Dalrenix.Contract.Xam.BarcodeFormat.Code128 };
			d.Assets.Single(a => a.AssetId == TankId).Barcode = new Barcode { Code = "T-1", Format = Dalrenix.Contract.Xam.BarcodeFormat.QRCode };
			var type = Clone(d.MeasurementTypes.Single(t => t.Name == "Level"));
			type.MeasurementTypeId = InspectedTypeId;
			type.Name = "Inspected";
			type.DataType = new DataType { DataTypeId = DataType.DateTimeTypeId, Name = "DateTime" };
			type.MinValue = type.MaxValue = null;
			d.MeasurementTypes.Add(type);
			var link = Clone(d.AssetMeasurementTypes.Single(l => l.Asset.AssetId == TankId));
			link.AssetMeasurementTypeId = Guid.NewGuid();
			link.MeasurementType.MeasurementTypeId = InspectedTypeId;
			link.Label = "Inspected";
			d.AssetMeasurementTypes.Add(link);
		});

		static T Clone<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

		public void Dispose() => _server.Dispose();

		/// <summary>The keyboard of an entry: its renderer, made from the one the Android head registers for the
		/// entry's type as the platform makes it when the entry is shown.</summary>
		static EditText Keyboard(AppHarness h, Entry entry)
		{
			Type handler = typeof(Dalrenix.Mobile.Xam.Droid.MainActivity).Assembly.GetCustomAttributes<ExportRendererAttribute>()
				.First(a => a.Handler == entry.GetType()).Target;
			var renderer = (ViewRenderer<Entry, EditText>)Activator.CreateInstance(handler, h.Activity);
			renderer.SetElement(entry);
			return renderer.Control;
		}

		/// <summary>A scan handed in by the camera of the ScannerPage on screen.</summary>
		static void Scan(AppHarness h, string text, ZXing.BarcodeFormat format = ZXing.BarcodeFormat.QR_CODE)
		{
			h.WaitForPage<ScannerPage>();
			h.Find<ZXingScannerView>("ScannerView").RaiseScanResult(new ZXing.Result(text, null, null, format));
			h.RunPending();
		}

		[Fact]
		public void SignInEntriesActionKeys()
		{
			using var h = AppHarness.Start(_server.Preferences);
			h.WaitForPage<LoginPage>();
			var user = h.Find<SubmittableEntry>("UsernameEntry");
			var password = h.Find<SubmittableEntry>("PasswordEntry");
			bool passwordFocused = false;
			password.FocusChangeRequested += (s, e) => passwordFocused |= e.Focus;

			EditText userKeyboard = Keyboard(h, user), passwordKeyboard = Keyboard(h, password);
			Assert.Equal(ImeAction.Next, userKeyboard.ImeOptions);
			Assert.Equal(ImeAction.Done, passwordKeyboard.ImeOptions);

			user.Text = "tech";
			userKeyboard.OnEditorAction();
			Assert.True(passwordFocused);

			// Done with an empty password does not sign in.
			passwordKeyboard.OnEditorAction();
			h.RunPending();
			Assert.False(h.Find<Label>("StatusLabel").IsVisible);

			password.Text = "tech123";
			passwordKeyboard.OnEditorAction();
			h.RunUntil(() => h.App.MainPage is MainPage, TimeSpan.FromSeconds(60), "MainPage");
		}

		[Fact]
		public void QrScanSetsServiceUrl()
		{
			const string url = "https://portal.vendor.example/abc/xamarinService/v2/";
			using var h = AppHarness.Start();
			// With no service address stored the scanner opens at once, with the QR reticle.
			var scanner = h.WaitForPage<ScannerPage>();
			Assert.IsType<QrCodeReticle>(scanner.FindByName<ScannerOverlay>("ScannerOverlay").Reticle);
			Scan(h, url);
			h.WaitForPage<LoginPage>();
			Assert.Equal(url, SettingsService.ServiceUrl);

			// A code that fails LoginPage's check is refused and the address kept.
			h.Tap(h.Find<Button>("ScanQrButton"));
			Scan(h, "https://portal.vendor.example/abc/xamarinService/v2");
			Assert.Equal("Error", h.Dialog().Title);
			h.Answer("OK");
			Assert.Equal(url, SettingsService.ServiceUrl);
			Assert.IsType<LoginPage>(h.CurrentPage);
		}

		[Fact]
		public void ScanItemOpensAssetByBarcode()
		{
			using var h = AppHarness.Start(_server.Preferences);
			MainPage main = h.SignIn("tech", "tech123");
			Assert.Contains(main.Detail.ToolbarItems, t => t.Text == "Tasks (1)");

			h.TapToolbarItem("Scan");
			var scanner = (ScannerPage)h.CurrentPage;
			Assert.IsType<BarcodeReticle>(scanner.FindByName<ScannerOverlay>("ScannerOverlay").Reticle);
			// Two assets carry the code: the one whose format was scanned opens without asking ...
			Scan(h, "P-101");
			h.RunUntil(() => main.AssetPage.Asset?.Name == "Pump P-101", what: "Pump P-101 opened");

			// ... and with neither format the user picks one.
			main.IsPresented = false;
			h.TapToolbarItem("Scan");
			Scan(h, "P-101", ZXing.BarcodeFormat.CODE_39);
			Assert.Equal("Multiple potential matches found:", h.Dialog().Title);
			h.Answer("Motor: Motor M-101");
			h.RunUntil(() => main.AssetPage.Asset?.Name == "Motor M-101", what: "Motor M-101 opened");

			main.IsPresented = false;
			h.TapToolbarItem("Scan");
			Scan(h, "NO-SUCH-CODE");
			var dialog = h.Dialog();
			Assert.Equal("No Facilities Found", dialog.Title);
			Assert.Contains("NO-SUCH-CODE", dialog.Message);
			h.Answer("OK");
			Assert.Equal("Motor M-101", main.AssetPage.Asset.Name);
		}

		[Fact]
		public void DateTimeMeasurementTimePicked()
		{
			using var h = AppHarness.Start(_server.Preferences);
			MainPage main = h.SignIn("tech", "tech123");
			h.TapToolbarItem("Scan");
			Scan(h, "T-1");
			NullableTimePicker timePicker = null;
			h.RunUntil(() => (timePicker = h.FindAll<NullableTimePicker>().SingleOrDefault()) != null, what: "the Inspected row");
			var datePicker = h.FindAll<NullableDatePicker>().Single();

			// Picking the time first fills in today's date; the user then picks the date.
			timePicker.Time = new TimeSpan(14, 30, 0);
			Assert.Equal(DateTime.Today, datePicker.NullableDate);
			datePicker.Date = new DateTime(2026, 5, 1);
			h.Tap(h.FindAll<Button>().First(b => b.Text == "Save"));

			var saved = DatabaseService.Instance.GetMeasurements(TankId, InspectedTypeId).Single();
			Assert.Equal(new DateTime(2026, 5, 1, 14, 30, 0), DateTime.Parse(saved.ValueText));
		}
	}
}
