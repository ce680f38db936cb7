// Tests of the Attachments and Properties tabs, through the running app signed in and synced against
// the stand-in server.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static Dalrenix.Tests.Harness.AppSteps;

namespace Dalrenix.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own ServerHarness from the
	/// constructor and its own app from SignIn, and Dispose tears both down afterwards.
	/// </summary>
	public class AttachPropsTests : IDisposable
	{
		/// <summary>
		/// Tests compare these ids with the assets opened by name. The motor test waits until the
		/// open page's asset has MotorId before scanning, and database reads for "Pump P-101" use
		/// PumpId.
		/// </summary>
		static readonly Guid PumpId = new Guid("30000000-0000-0000-0000-000000000001");
		static readonly Guid MotorId = new Guid("30000000-0000-0000-0000-000000000002");

		readonly ServerHarness _server;
		AppHarness _app;

		public AttachPropsTests()
		{
			// The callback edits the seeded server data. Here it adds a text field to the first
			// form type whose expression reads the pump's "Serial Number" property. The property
			// test relies on it: the open form shows SN-4411, then SN-5000 after the property is
			// saved.
			_server = new ServerHarness(data =>
			{
				// A calculated field of the pump's form reads the pump's serial number.
				data.FormTypes[0].Fields.Add(new FormTypeField
				{
					FormTypeFieldId = new Guid("61000000-0000-0000-0000-000000000009"),
					Name = "Serial",
					Label = "Serial",
					DataType = new DataType { DataTypeId = DataType.TextTypeId },
					DisplayOrder = 4,
					Expression = "[Property:Serial Number]"
				});
			});
		}

		/// <summary>
		/// Sign-in is not done in the constructor, so a test can upload to the server before the
		/// app starts. The last test starts a device-only app instead.
		/// </summary>
		void SignIn()
		{
			_app = AppHarness.Start(_server.Preferences);
			_app.SignIn("tech", "tech123");
		}

		/// <summary>
		/// DeviceState is static and outlives the test, so the GPS fix one test sets is cleared
		/// here. _app is null when no app was started, for example if AppHarness.Start threw.
		/// </summary>
		public void Dispose()
		{
			DeviceState.Location = null;
			_app?.Dispose();
			_server.Dispose();
		}

		DatabaseService Db => DatabaseService.Instance;
		MainPage Main => (MainPage)_app.App.MainPage;

		/// <summary>
		/// First throws when no button in the tree has this text, so a missing button fails the
		/// test at the lookup.
		/// </summary>
		static Button Button(Element element, string text) => Tree(element).OfType<Button>().First(b => b.Text == text);

		/// <summary>
		/// Only buttons whose image is a FileImageSource can match; buttons with no image or
		/// another kind of source give null and are skipped.
		/// </summary>
		static Button IconButton(Element element, string icon) => Tree(element).OfType<Button>().First(b => (b.ImageSource as FileImageSource)?.File == icon);

		/// <summary>Taps the rows named in the asset menu, one selector after another, then the tab.</summary>
		T OpenTab<T>(params string[] names) where T : AbstractAssetSubpage
		{
			// With no names, OpenAsset is called with an empty array and the tab opens on the
			// asset already shown. The property test uses this to switch from Forms to Properties
			// while the form stays open.
			_app.OpenAsset(names);
			return _app.ShowTab<T>();
		}

		/// <summary>A picture file in the device's data folder, for the camera to see.</summary>
		string Picture()
		{
			// The picture is an 800×600 PNG filled with one colour. The saved attachment is still
			// expected to be image/jpeg.
			string path = Path.Combine(_app.DataFolder, "shot.png");
			using var bitmap = new SKBitmap(800, 600);
			bitmap.Erase(SKColors.OrangeRed);
			using var image = SKImage.FromBitmap(bitmap);
			File.WriteAllBytes(path, image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
			return path;
		}

		[Fact]
		public void PhotoFromTheCameraIsSavedWithItsPreviewAndSyncedToTheServer()
		{
			SignIn();
			var page = OpenTab<AttachmentsPage>("North Plant", "Pump House", "Pump P-101");

			_app.Tap(Button(page, "New"));
			// The path is set before the photo button is tapped, so the camera returns this file
			// when the page asks for a picture.
			Plugin.Media.CrossMedia.NextPicture = Picture();
			_app.Tap(IconButton(page, "AddPhotoIcon.png"));
			// IsDirty turning true is the sign the page has taken the photo.
			_app.RunUntil(() => page.IsDirty, what: "the photo");
			var category = Tree(page).OfType<Picker>().Single();
			// If "Photos" is not among the categories, IndexOf gives -1, which leaves the picker
			// unselected.
			category.SelectedIndex = category.ItemsSource.IndexOf("Photos");
			Tree(page).OfType<Editor>().Single().Text = "Seal weeps";
			_app.Tap(Button(page, "Save"));
			var list = Tree(page).OfType<ListView>().Single();
			// The list shows again, with an item, only once the page has left edit mode after the
			// save.
			_app.RunUntil(() => list.IsVisible && list.ItemsSource.Cast<AttachmentsPage.AttachmentsListItem>().Any(), what: "the saved attachment");

			var attachment = Assert.Single(Db.GetAttachments(PumpId).Result);
			Assert.Equal(("Photos", "Seal weeps", "image/jpeg"), (attachment.AttachmentCategory.Name, attachment.Description, attachment.FileType));
			var service = DependencyService.Get<AbstractAttachmentService>();
			Assert.True(File.Exists(service.GetAttachmentFilePath(attachment, false)));
			Assert.NotNull(Assert.Single(list.ItemsSource.Cast<AttachmentsPage.AttachmentsListItem>()).Preview);

			_app.Sync();
			var onServer = Assert.Single(_server.Data.Attachments);
			Assert.Equal((attachment.Name, "Seal weeps"), (onServer.Name, onServer.Description));
			// The server's file size equals the local file's length, which shows sync uploaded the
			// stored file and not the camera's original.
			Assert.Equal(new FileInfo(service.GetAttachmentFilePath(attachment, false)).Length, onServer.FileSize);
		}

		[Fact]
		public void AttachmentOnTheServerIsDownloadedAndOpenedWhenViewed()
		{
			byte[] manual = Encoding.ASCII.GetBytes("%PDF-1.4 pump manual");
			_server.Upload("Attachments", new MobileAttachment { Name = "manual.pdf", FileType = "application/pdf", Asset = new MobileAsset { AssetId = PumpId }, Content = manual }, "admin", "admin123");
			// This record has no Content, so the server knows the attachment but has no file for
			// it. That is what makes View fail with "Download Failed" below.
			_server.Upload("Attachments", new MobileAttachment { Name = "lost.pdf", FileType = "application/pdf", Asset = new MobileAsset { AssetId = PumpId } }, "admin", "admin123");
			SignIn();
			var page = OpenTab<AttachmentsPage>("North Plant", "Pump House", "Pump P-101");
			var list = Tree(page).OfType<ListView>().Single();
			// ItemsSource is null until the page loads, hence the null-conditional. Two items
			// means sign-in synced both uploaded records.
			_app.RunUntil(() => list.ItemsSource?.Cast<object>().Count() == 2, what: "the synced attachments");
			var items = list.ItemsSource.Cast<AttachmentsPage.AttachmentsListItem>().ToList();
			var service = DependencyService.Get<AbstractAttachmentService>();

			var item = items.Single(i => i.Name == "manual.pdf");
			// Before View the file is not on the device; content is fetched only when viewed.
			Assert.False(File.Exists(service.GetAttachmentFilePath(item.Attachment, false)));
			_app.TapItem(list, item);
			_app.Tap(Button(page, "View"));
			// The viewer's launch is written to the app log with the MIME type, so this text marks
			// that the downloaded file was opened.
			_app.RunUntil(() => _app.Log.Contains("typ=application/pdf"), what: "the viewer");
			Assert.Equal(manual, File.ReadAllBytes(service.GetAttachmentFilePath(item.Attachment, false)));

			// The server has no content for the other one.
			_app.TapItem(list, items.Single(i => i.Name == "lost.pdf"));
			_app.Tap(Button(page, "View"));
			// Answer taps the dialog's OK button and returns the dialog, whose title is then
			// checked.
			var dialog = _app.Answer("OK");
			Assert.Equal("Download Failed", dialog.Title);
		}

		[Fact]
		public void SavedPropertyIsStoredAndRecalculatesTheOpenForm()
		{
			SignIn();
			var forms = OpenTab<FormsPage>("North Plant", "Pump House", "Pump P-101");
			var formTypes = Tree(forms).OfType<ListView>().First(l => l.IsVisible);
			_app.RunUntil(() => formTypes.ItemsSource?.Cast<object>().Any() == true, what: "the form types");
			_app.TapItem(formTypes, formTypes.ItemsSource.Cast<object>().Single());
			_app.Tap(Button(forms, "New"));
			// SN-4411 is the pump's serial number before the edit, shown through the calculated
			// "Serial" field added in the constructor.
			_app.RunUntil(() => Tree(forms).OfType<Label>().Any(l => l.Text == "SN-4411"), what: "the calculated field");

			var page = OpenTab<PropertiesPage>();
			_app.RunUntil(() => page.Content.IsVisible && Tree(page).OfType<Entry>().Any(), what: "the property rows");
			Tree(Row(page, "Serial Number")).OfType<Entry>().Single().Text = "SN-5000";
			Tree(Row(page, "Seal Type")).OfType<Picker>().Single().SelectedItem = "Packing";
			// Edits on the Properties tab mark the main page's asset view as having unsaved
			// properties before Save is tapped.
			Assert.True(Main.AssetPage.IsPropertiesDirty);
			_app.Tap(Button(page, "Save"));
			_app.RunUntil(() => !page.IsDirty, what: "the save");

			var values = Db.GetPropertyTypesWithCurrentValue(PumpId).ToDictionary(t => t.Name, t => t.CurrentValue?.ValueText);
			Assert.Equal(("SN-5000", "Packing"), (values["Serial Number"], values["Seal Type"]));
			// The still-open form's label already reads SN-5000, so saving the property
			// recalculated the form without reopening it.
			Assert.Contains(Tree(forms).OfType<Label>(), l => l.Text == "SN-5000");

			// A cleared value is removed.
			Tree(Row(page, "Seal Type")).OfType<Picker>().Single().SelectedIndex = -1;
			_app.Tap(Button(page, "Save"));
			_app.RunUntil(() => !page.IsDirty, what: "the second save");
			// Setting SelectedIndex to -1 cleared the picker. Saving then deletes the stored
			// value, so CurrentValue is null rather than an empty string.
			Assert.Null(Db.GetPropertyTypesWithCurrentValue(PumpId).Single(t => t.Name == "Seal Type").CurrentValue);
		}

		[Fact]
		public void GpsLocationAndScannedBarcodeAreSavedAndABarcodeInUseIsRefused()
		{
			SignIn();
			var page = OpenTab<PropertiesPage>("North Plant", "Pump House", "Pump P-101");
			_app.RunUntil(() => Tree(page).OfType<Entry>().Any(), what: "the property rows");

			DeviceState.Location = new Location(51.5, -0.125);
			_app.Tap(IconButton(page, "CurrentLocationIcon.png"));
			// The page asks for confirmation before taking the location; "Yes" accepts it.
			_app.Answer("Yes");
			_app.RunUntil(() => page.IsDirty, what: "the location");

			_app.Tap(IconButton(page, "ScanIcon.png"));
			var scanner = _app.WaitForPage<ScannerPage>();
			// The scanner view forwards a result only while scanning and analyzing and for a
			// wanted format. A delivered result therefore also shows the scanner page started the
			// camera.
			Tree(scanner).OfType<ZXing.Net.Mobile.Forms.ZXingScannerView>().Single().RaiseScanResult(new ZXing.Result("M-77", null, null, ZXing.BarcodeFormat.QR_CODE));
			var barcodeEntry = Tree(Row(page, "Barcode")).OfType<Entry>().Single();
			// An empty modal stack means the scanner page was closed after the scan.
			_app.RunUntil(() => _app.ModalStack.Count == 0 && barcodeEntry.Text == "M-77", what: "the scanned barcode");

			_app.Tap(Button(page, "Save"));
			_app.RunUntil(() => !page.IsDirty, what: "the save");
			var pump = Db.GetAsset(PumpId);
			// Location(51.5, -0.125) is latitude 51.5, longitude -0.125. The stored text puts
			// longitude first, giving "POINT (-0.125 51.5)".
			Assert.Equal("POINT (-0.125 51.5)", pump.WellKnownText);
			Assert.Equal("M-77", pump.Barcode.Code);

			// The motor may not take the pump's barcode.
			page = OpenTab<PropertiesPage>("Motor M-101");
			// Waiting for the page's asset to be the motor ensures the scan below applies to the
			// motor and not to the pump shown before.
			_app.RunUntil(() => page.Asset?.AssetId == MotorId && Tree(page).OfType<Entry>().Any(), what: "the motor's rows");
			_app.Tap(IconButton(page, "ScanIcon.png"));
			Tree(_app.WaitForPage<ScannerPage>()).OfType<ZXing.Net.Mobile.Forms.ZXingScannerView>().Single().RaiseScanResult(new ZXing.Result("M-77", null, null, ZXing.BarcodeFormat.QR_CODE));
			_app.RunUntil(() => page.IsDirty, what: "the scan");
			_app.Tap(Button(page, "Save"));
			Assert.Equal("There is already an asset with this barcode.", _app.Answer("OK").Message);
			// The refused save leaves the motor's barcode null in the database.
			Assert.Null(Db.GetAsset(MotorId).Barcode);
		}

		[Fact]
		public void NavigateOpensTheMapAtTheAssetOrSaysItHasNoLocation()
		{
			SignIn();
			OpenTab<PropertiesPage>("North Plant", "Pump House", "Pump P-101");
			// This closes the main page's menu pane so the toolbar item can be tapped.
			Main.IsPresented = false;
			_app.TapToolbarItem("Navigate");
			Assert.Contains("Map: open 29.7604,-95.3698 \"Pump P-101\"", _app.Log);

			_app.OpenAsset("Motor M-101");
			_app.TapToolbarItem("Navigate");
			// The motor has no location, so Navigate shows this message instead of opening the
			// map.
			Assert.Equal("This asset does not have a valid location.", _app.Answer("OK").Message);
		}

		[Fact]
		public void BoundDateAndTimePickersAndLockSwitchShowTheValueTheSourceChangesTo()
		{
			// Each is bound after its binding context is set; the source then changes.
			_app = AppHarness.StartDevice();
			var source = new DatePicker();
			var picker = new Dalrenix.Mobile.Xam.UiComponents.NullableDatePicker { Format = "d", BindingContext = source };
			picker.SetBinding(Dalrenix.Mobile.Xam.UiComponents.NullableDatePicker.NullableDateProperty, "Date");
			source.Date = new DateTime(2026, 5, 1);
			// The format set in the initializer is kept alongside the bound date.
			Assert.Equal((new DateTime(2026, 5, 1), "d"), (picker.Date, picker.Format));
			var timeSource = new TimePicker();
			var timePicker = new Dalrenix.Mobile.Xam.UiComponents.NullableTimePicker { Format = "t", BindingContext = timeSource };
			timePicker.SetBinding(Dalrenix.Mobile.Xam.UiComponents.NullableTimePicker.NullableTimeProperty, "Time");
			timeSource.Time = new TimeSpan(9, 30, 0);
			Assert.Equal((new TimeSpan(9, 30, 0), "t"), (timePicker.Time, timePicker.Format));

			var toggle = new Switch();
			var lockSwitch = new Dalrenix.Mobile.Xam.UiComponents.LockSwitch { BindingContext = toggle };
			lockSwitch.SetBinding(Dalrenix.Mobile.Xam.UiComponents.LockSwitch.IsLockedProperty, "IsToggled");
			toggle.IsToggled = true;
			// A locked switch shows the closed-lock icon as the Image inside its content.
			Assert.Equal("LockClosedIcon.png", ((FileImageSource)((Image)lockSwitch.Content).Source).File);
		}
	}
}
