// Tests of the Measurements tab and the measurement history page, through the running app signed
// in and synced against the stand-in server.
using System;
using System.Linq;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Tests.Harness;
using Xamarin.Forms;
using Xunit;
using static Dalrenix.Tests.Harness.AppSteps;

namespace Dalrenix.Tests
{
	public class MeasurementTests : IDisposable
	{
		static readonly Guid PumpId = new Guid("30000000-0000-0000-0000-000000000001");
		static readonly Guid TankId = new Guid("30000000-0000-0000-0000-000000000003");
		static readonly Guid LevelTypeId = new Guid("40000000-0000-0000-0000-000000000003");

		readonly ServerHarness _server = new ServerHarness();
		readonly AppHarness _app;

		public MeasurementTests()
		{
			_app = AppHarness.Start(_server.Preferences);
			_app.SignIn("tech", "tech123");
		}

		public void Dispose()
		{
			Xamarin.Essentials.DeviceState.Location = null;
			_app.Dispose();
			_server.Dispose();
		}

		DatabaseService Db => DatabaseService.Instance;
		MainPage Main => (MainPage)_app.App.MainPage;

		static Button Button(Element element, string text) => Tree(element).OfType<Button>().First(b => b.Text == text);

		static Button HistoryButton(Grid row) => Tree(row).OfType<Button>().Single(b => (b.ImageSource as FileImageSource)?.File == "HistoryIcon.png");

		/// <summary>Taps the rows named in the asset menu and waits for the Measurements tab of the
		/// asset opened to show its rows.</summary>
		MeasurementsPage OpenAsset(params string[] names)
		{
			_app.OpenAsset(names);
			var page = (MeasurementsPage)Main.AssetPage.Children[0];
			_app.RunUntil(() => Tree(page).OfType<Entry>().Any() || Tree(page).OfType<Picker>().Any(), what: "the measurement rows");
			return page;
		}

		void Save(ContentPage page) => _app.Tap(Button(page, "Save"));

		[Fact]
		public void SavingTwoValuesStoresThemAndClearsTheValueNeededFlags()
		{
			var page = OpenAsset("North Plant", "Pump House", "Pump P-101");
			var pumpHouseSelector = Main.CurrentAssetSelectors[2];
			var pumpItem = Tree(pumpHouseSelector).OfType<ListView>().Single().ItemsSource.Cast<object>().Single();
			Assert.True(page.HasValueNeeded);

			// The reading's location is kept when the setting is on and the device has a fix.
			SettingsService.SaveMeasurementLocations = true;
			Xamarin.Essentials.DeviceState.Location = new Xamarin.Essentials.Location(29.76, -95.37);
			Tree(Row(page, "Discharge Pressure")).OfType<Entry>().Single().Text = "120.5";
			Tree(Row(page, "Condition")).OfType<Picker>().Single().SelectedItem = "Good";
			Assert.True(Main.AssetPage.IsMeasurementsDirty);
			Save(page);
			_app.RunUntil(() => !page.IsDirty, what: "the save");

			var saved = Db.GetMeasurements(PumpId);
			Assert.Equal(new[] { "120.5", "Good" }, saved.OrderBy(m => m.MeasurementType.Name).Reverse().Select(m => m.ValueText));
			Assert.Single(saved.Select(m => m.EffectiveDate).Distinct());
			Assert.All(saved, m => Assert.Equal("POINT (-95.37 29.76)", m.WellKnownText));
			Assert.False(Db.GetAsset(PumpId).HasMeasurementValueNeeded);
			Assert.False(page.HasValueNeeded);
			// The asset selector received "MeasurementsSaved": the pump's row was built again.
			var newPumpItem = Tree(pumpHouseSelector).OfType<ListView>().Single().ItemsSource.Cast<object>().Single();
			Assert.NotSame(pumpItem, newPumpItem);
			Assert.False(((MobileAsset)newPumpItem.GetType().GetField("Asset").GetValue(newPumpItem)).HasMeasurementValueNeeded);
			// The rows show the saved values as the previous ones.
			Assert.Contains(Tree(Row(page, "Discharge Pressure")).OfType<Label>(), l => l.Text == "Previous: 120.5 psi");
		}

		[Fact]
		public void OutOfRangeValuesDuplicateDatesAndUnsavedValuesAreRefused()
		{
			var page = OpenAsset("North Plant", "Pump House", "Pump P-101");
			var entry = Tree(Row(page, "Discharge Pressure")).OfType<Entry>().Single();

			entry.Text = "400";
			Save(page);
			Assert.Equal("Discharge Pressure cannot be greater than 300.", _app.Answer("OK").Message);
			Assert.Empty(Db.GetMeasurements(PumpId));

			// A locked effective date stays for the next save, where the same type is refused.
			var lockSwitch = Tree(page).OfType<Dalrenix.Mobile.Xam.UiComponents.LockSwitch>().Single();
			((TapGestureRecognizer)lockSwitch.GestureRecognizers[0]).Command.Execute(null);
			Assert.True(lockSwitch.IsLocked);
			entry.Text = "100";
			Save(page);
			_app.RunUntil(() => !page.IsDirty, what: "the save");
			entry = Tree(Row(page, "Discharge Pressure")).OfType<Entry>().Single();
			entry.Text = "110";
			Save(page);
			Assert.StartsWith("This asset already has a measurement for Discharge Pressure", _app.Answer("OK").Message);
			Assert.Equal("100", Db.GetMeasurements(PumpId).Single().ValueText);

			// Leaving the asset with the value still entered raises the warning.
			Assert.True(page.IsDirty);
			var list = Tree(Main.CurrentAssetSelector).OfType<ListView>().Single();
			_app.TapItem(list, list.ItemsSource.Cast<object>().Single());
			var warning = _app.Answer("Cancel");
			Assert.Equal("You have unsaved changes on the Measurements tab that will be lost if you select another asset.", warning.Message);
			Assert.Equal(PumpId, Main.AssetPage.Asset.AssetId);
		}

		[Fact]
		public void HistoryListsNewestFirstAndSavesAnEditAndADelete()
		{
			var page = OpenAsset("North Plant", "Tank T-1");
			Tree(Row(page, "Level")).OfType<Entry>().Single().Text = "80";
			Save(page);
			_app.RunUntil(() => !page.IsDirty, what: "the save");

			_app.Tap(HistoryButton(Row(page, "Level")));
			var history = _app.WaitForPage<MeasurementHistoryPage>();
			_app.RunUntil(() => Tree(history).OfType<Entry>().Count() == 2, what: "the history rows");
			var entries = Tree(history).OfType<Entry>().ToList();
			Assert.Equal(new[] { "80", "72.5" }, entries.Select(e => e.Text));

			entries[0].Text = "81";
			var rows = Tree(history).OfType<ScrollView>().Select(v => v.Content).OfType<StackLayout>().Single();
			_app.Tap(Button(rows.Children[1], "x"));
			Save(history);
			_app.RunUntil(() => Tree(history).OfType<Entry>().Count() == 1, what: "the history after the save");

			Assert.Equal("81", Db.GetMeasurements(TankId, LevelTypeId).Single().ValueText);
			Assert.Equal("81", Tree(history).OfType<Entry>().Single().Text);
			// The tab received "MeasurementsSaved" and shows the edited value as the previous one.
			_app.RunUntil(() => Tree(Row(page, "Level")).OfType<Label>().Any(l => l.Text == "Previous: 81"), what: "the tab's refresh");
			// An asset with no group and nothing above it has an empty path.
			Assert.Equal("", AssetPathUtil.GetPath(new MobileAsset { AssetId = TankId, Name = "Tank T-1" }));
		}
	}
}
