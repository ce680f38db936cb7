// Tests of the asset's Forms and Notes tabs, through the running app signed in and synced against
// the stand-in server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using Xamarin.Forms;
using Xunit;
using static Dalrenix.Tests.Harness.AppSteps;

namespace Dalrenix.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own seeded server and a
	/// signed-in app, and Dispose tears both down.
	/// </summary>
	public class FormsNotesTests : IDisposable
	{
		/// <summary>
		/// TankId must match an asset in the server's data file, or the seed's Single lookup
		/// throws.
		/// </summary>
		static readonly Guid TankId = new Guid("30000000-0000-0000-0000-000000000003");
		static readonly Guid TankCheckId = new Guid("60000000-0000-0000-0000-000000000009");

		readonly ServerHarness _server;
		readonly AppHarness _app;

		public FormsNotesTests()
		{
			// The tank gets a form whose Volume is calculated from its Depth, an Inspector it needs and
			// an optional Photo.
			_server = new ServerHarness(data =>
			{
				// A field's id differs only in its last digit, which is its order. An order of 10
				// or more would make the last group too long and the Guid would fail to parse.
				FormTypeField Field(int order, string name, Guid dataTypeId) => new FormTypeField
				{
					FormTypeFieldId = new Guid($"61000000-0000-0000-0000-00000000009{order}"),
					Name = name, Label = name, DisplayOrder = order, DataType = new DataType { DataTypeId = dataTypeId }
				};
				var volume = Field(2, "Volume", DataType.DecimalTypeId);
				// With Depth at 2, Volume works out to 2 × 12.5 = 25.
				volume.Expression = "[Field:Depth] * 12.5";
				var inspector = Field(3, "Inspector", DataType.TextTypeId);
				inspector.IsRequired = true;
				var photo = Field(4, "Photo", DataType.TextTypeId);
				photo.IsAttachment = true;
				// The new form type and link copy the company and audit fields from the first
				// existing rows.
				var type = data.FormTypes[0];
				data.FormTypes.Add(new MobileFormType
				{
					FormTypeId = TankCheckId, Name = "Tank Check", AssetType = data.Assets.Single(a => a.AssetId == TankId).AssetType,
					Fields = new List<FormTypeField> { Field(1, "Depth", DataType.DecimalTypeId), volume, inspector, photo },
					CompanyId = type.CompanyId, CreateDate = type.CreateDate, CreateUser = type.CreateUser, LastModifiedDate = type.LastModifiedDate, LastModifiedUser = type.LastModifiedUser
				});
				var link = data.AssetFormTypes[0];
				// Linking the form type to the tank with a frequency is what makes the tank's
				// Forms tab start with a value needed.
				data.AssetFormTypes.Add(new MobileAssetFormType
				{
					AssetFormTypeId = new Guid("62000000-0000-0000-0000-000000000009"), Asset = new Asset { AssetId = TankId },
					FormType = new FormType { FormTypeId = TankCheckId }, FrequencyNeeded = 30,
					CompanyId = link.CompanyId, CreateDate = link.CreateDate, CreateUser = link.CreateUser, LastModifiedDate = link.LastModifiedDate, LastModifiedUser = link.LastModifiedUser
				});
			});
			_app = AppHarness.Start(_server.Preferences);
			_app.SignIn("tech", "tech123");
		}

		public void Dispose()
		{
			// DeviceState is static, so the location is cleared to keep it from reaching the next
			// test.
			Xamarin.Essentials.DeviceState.Location = null;
			_app.Dispose();
			_server.Dispose();
		}

		DatabaseService Db => DatabaseService.Instance;
		MainPage Main => (MainPage)_app.App.MainPage;

		/// <summary>
		/// An element counts as shown only if it and every ancestor up to its page are visible. An
		/// element with no page above it, reached through a null parent, is not shown.
		/// </summary>
		static bool IsShown(Element element) =>
			element is Page || (element is VisualElement v && v.IsVisible && IsShown(element.Parent));

		static IEnumerable<T> Shown<T>(Page tab) where T : VisualElement => Tree(tab).OfType<T>().Where(IsShown);

		/// <summary>
		/// The wait covers tabs still loading. Single then throws if two enabled buttons with that
		/// text are shown.
		/// </summary>
		void Tap(Page tab, string text)
		{
			// A tab that is still loading has its buttons disabled.
			_app.RunUntil(() => Shown<Button>(tab).Any(b => b.Text == text && b.IsEnabled), what: $"the {text} button");
			_app.Tap(Shown<Button>(tab).Single(b => b.Text == text && b.IsEnabled));
		}

		void TapFirstItem(Page tab)
		{
			_app.RunUntil(() => Shown<ListView>(tab).Any(l => l.ItemsSource?.Cast<object>().Any() == true), what: "a list");
			// Single requires exactly one visible list, which is the one that has just been
			// filled.
			var list = Shown<ListView>(tab).Single();
			_app.TapItem(list, list.ItemsSource.Cast<object>().First());
		}

		/// <summary>Opens the tank from the asset menu, as a user taps its rows, and shows the tab.</summary>
		T OpenTankTab<T>() where T : AbstractAssetSubpage
		{
			_app.OpenAsset("North Plant", "Tank T-1");
			var tab = _app.ShowTab<T>();
			// A tab is ready when either an enabled New button or a list is showing.
			_app.RunUntil(() => Shown<Button>(tab).Any(b => b.Text == "New" && b.IsEnabled) || Shown<ListView>(tab).Any(), what: "the tab");
			return tab;
		}

		[Fact]
		public void FormWithACalculatedFieldIsSavedAndItsPdfOpensAfterASync()
		{
			var tab = OpenTankTab<FormsPage>();
			Assert.True(tab.HasValueNeeded);
			TapFirstItem(tab);
			Tap(tab, "New");
			// Tree order gives Depth first and Inspector second.
			var entries = Shown<Entry>(tab).ToList(); // Depth and Inspector; Volume is calculated
			entries[0].Text = "2";
			Assert.True(Main.AssetPage.IsFormsDirty);

			Tap(tab, "Save");
			// The save without Inspector is refused, and nothing is stored.
			Assert.Equal(("Save Failed", "Inspector is required."), (_app.Dialog().Title, _app.Dialog().Message));
			_app.Answer("OK");
			Assert.Empty(Db.GetForms(TankId).Result);

			entries[1].Text = "Ann";
			// The date picker and the time picker are set separately. The message's last value is
			// yesterday at 09:00, the two combined.
			var effectiveDate = DateTime.Today.AddDays(-1).AddHours(9);
			DateTime? sentDate = null;
			MessagingCenter.Subscribe<FormsPage, DateTime>(this, "FormEffectiveDateChanged", (page, date) => sentDate = date);
			Shown<DatePicker>(tab).Single().Date = effectiveDate.Date;
			Shown<TimePicker>(tab).Single().Time = effectiveDate.TimeOfDay;
			Assert.Equal(effectiveDate, sentDate);
			SettingsService.SaveFormLocations = true;
			// Well-known text puts longitude first, so (51.5, -0.125) is stored as POINT (-0.125
			// 51.5). The location is polled for, not checked right after the save.
			Xamarin.Essentials.DeviceState.Location = new Xamarin.Essentials.Location(51.5, -0.125);
			MobileAsset sent = null;
			MessagingCenter.Subscribe<FormsPage, MobileAsset>(this, "FormsSaved", (page, asset) => sent = asset);
			Tap(tab, "Save");
			// Unsubscribing keeps these handlers, which capture the test, from firing later.
			MessagingCenter.Unsubscribe<FormsPage, MobileAsset>(this, "FormsSaved");
			MessagingCenter.Unsubscribe<FormsPage, DateTime>(this, "FormEffectiveDateChanged");
			var form = Assert.Single(Db.GetForms(TankId).Result);
			Assert.Equal(effectiveDate, form.EffectiveDate);
			// The values are in field order: Depth 2, Volume 2 × 12.5 = 25, Inspector Ann, and the
			// Photo left empty as null.
			Assert.Equal(new[] { "2", "25", "Ann", null }, form.Values.Select(v => v.ValueText));
			Assert.False(Db.GetAsset(TankId).HasFormValueNeeded || sent.HasFormValueNeeded || tab.HasValueNeeded || tab.IsDirty);
			_app.RunUntil(() => Db.GetForms(TankId).Result.Single().WellKnownText == "POINT (-0.125 51.5)", what: "the form's location");

			// A note saved after the form, whose Photo was left empty, is synced with it.
			var notes = _app.ShowTab<NotesPage>();
			Tap(notes, "New");
			Shown<Editor>(notes).Single().Text = "Depth checked";
			Tap(notes, "Save");
			// Switching back puts the Forms tab on screen for the list taps that follow the sync.
			_app.ShowTab<FormsPage>();

			// Once synced, the saved form opens read-only and its PDF comes from the server.
			_app.Sync();
			Assert.Equal((1, 1), (_server.Data.Forms.Count(f => f.Asset.AssetId == TankId), _server.Data.Notes.Count(n => n.NoteHTML.Contains("Depth checked"))));
			// After the sync, the taps choose the form type, list its saved forms, pick the first
			// form and open it. It opens read-only, with no entries and the calculated 25 shown as
			// a label.
			TapFirstItem(tab);
			Tap(tab, "Forms");
			TapFirstItem(tab);
			Tap(tab, "View");
			Assert.Empty(Shown<Entry>(tab));
			Assert.Contains(Shown<Label>(tab), l => l.Text == "25");
			// The Photo field's open button has no stored file behind it, so a dialog is expected.
			_app.Tap(Shown<Button>(tab).Single(b => (b.ImageSource as FileImageSource)?.File == "OpenInBrowserIcon.png"));
			Assert.Equal(("Download Failed", "This field has no file."), (_app.Dialog().Title, _app.Dialog().Message));
			_app.Answer("OK");
			Tap(tab, "Close");
			Tap(tab, "PDF");
			// The viewer's log line shows the PDF was handed on, and the file must exist at the
			// path the service names for that form.
			_app.RunUntil(() => _app.Log.Contains("typ=application/pdf"), what: "the PDF viewer");
			Assert.True(File.Exists(DependencyService.Get<AbstractFormPdfService>().GetPdfFilePath(Db.GetForms(TankId).Result.Single())));
		}

		[Fact]
		public void NoteIsWrittenEditedAndDeleted()
		{
			var tab = OpenTankTab<NotesPage>();
			Tap(tab, "New");
			var editor = Shown<Editor>(tab).Single();
			// The text holds a line break and the characters < and &. GetNoteText must return all
			// of them unchanged.
			editor.Text = "Level ok\nValve < 5 & seal";
			Assert.True(Main.AssetPage.IsNotesDirty);
			Tap(tab, "Save");
			Assert.Equal("Level ok\nValve < 5 & seal", Assert.Single(Db.GetNotes(TankId)).GetNoteText());

			TapFirstItem(tab);
			Tap(tab, "Edit");
			// Opening a note for editing does not count as a change.
			Assert.False(tab.IsDirty);
			// The same editor control is reused for the edit.
			editor.Text = "Level low";
			Tap(tab, "Save");
			Assert.Equal("Level low", Assert.Single(Db.GetNotes(TankId)).GetNoteText());

			TapFirstItem(tab);
			Tap(tab, "Delete");
			Assert.Empty(Db.GetNotes(TankId));
		}
	}
}
