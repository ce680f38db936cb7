// Tests of the app's screens (login, sync, asset selector, search, settings, device info, sign out),
// started as AndroidHost starts it against the stand-in server and driven through the real pages.
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using Xamarin.Forms;
using Xunit;

namespace Dalrenix.Tests
{
	public class ScreensTests : IDisposable
	{
		static readonly Guid PumpId = Guid.Parse("30000000-0000-0000-0000-000000000001"), MotorId = Guid.Parse("30000000-0000-0000-0000-000000000002");
		static readonly TimeSpan SyncTimeout = TimeSpan.FromSeconds(60);

		readonly ServerHarness _server = new ServerHarness();
		AppHarness _h;

		public void Dispose()
		{
			DatabaseService.Instance.CloseAllConnections();
			_server.Dispose();
			_h?.Dispose();
		}

		/// <summary>Starts the app, again on the same data when it ran before (the database closed as the process ends).</summary>
		void Start()
		{
			_h?.EndSync();
			if (_h != null) DatabaseService.Instance.CloseAllConnections();
			_h = AppHarness.Start(_server.Preferences, dataFolder: _h?.DataFolder);
		}

		MainPage Main => (MainPage)_h.App.MainPage;

		/// <summary>Starts the app and signs in, leaving the asset menu open.</summary>
		MainPage SignIn(bool rememberMe = false)
		{
			Start();
			_h.LogIn("tech", "tech123", rememberMe);
			return _h.WaitForMainPage();
		}

		/// <summary>Closes the asset menu (as a swipe does) and taps the main page's toolbar item.</summary>
		void TapMainItem(string text)
		{
			Main.IsPresented = false;
			_h.TapToolbarItem(text);
		}

		SyncPage OpenSync()
		{
			TapMainItem("Sync");
			return _h.WaitForPage<SyncPage>();
		}

		void WaitForSyncEnd(SyncPage sync) => _h.RunUntil(() => sync.FindByName<Button>("DismissButton").Text == "OK", SyncTimeout, "sync end");

		[Fact]
		public void LogInBrowseAndChangeSettingsAreKeptAtTheNextStart()
		{
			Start();
			// Eight taps on the version label open DeviceInfoPage, with the screen's size in units (1080 x 1920
			// pixels at density 2); its button returns to the login form.
			var login = _h.WaitForPage<LoginPage>();
			for (int i = 0; i < 8; i++) _h.Tap(_h.Find<Button>("VersionLabelButton"));
			var info = _h.WaitForPage<DeviceInfoPage>();
			Assert.Contains(info.FindByName<StackLayout>("LabelColumn").Children.OfType<Label>(), l => l.Text == "App Version: ");
			Assert.Equal(new[] { "540", "960" }, info.FindByName<StackLayout>("ValueColumn").Children.OfType<Label>().TakeLast(2).Select(l => l.Text));
			// It appears again when a page over it closes, with its rows once.
			int rows = info.FindByName<StackLayout>("LabelColumn").Children.Count;
			info.Navigation.PushModalAsync(new ContentPage());
			info.Navigation.PopModalAsync();
			_h.RunPending();
			Assert.Equal(rows, info.FindByName<StackLayout>("LabelColumn").Children.Count);
			_h.Tap(_h.Find<Button>("DismissButton"));
			Assert.Same(login, _h.App.MainPage);

			_h.LogIn("tech", "wrong");
			_h.RunUntil(() => _h.Find<Entry>("PasswordEntry").IsEnabled, what: "form enabled");
			Assert.Equal("Failed to validate user. Incorrect email or password.", _h.Find<Label>("StatusLabel").Text);
			Assert.Equal("", _h.Find<Entry>("PasswordEntry").Text);

			_h.LogIn("tech", "tech123", rememberMe: true);
			_h.WaitForMainPage();
			Assert.Contains("appearing SyncPage", _h.Log);

			// Groups, then assets, then child assets; a leaf opens in AssetPage and the menu closes.
			_h.OpenAsset("North Plant", "Pump House", "Pump P-101");
			Assert.Equal(PumpId, Main.AssetPage.Asset.AssetId);
			_h.OpenAsset("Motor M-101");
			Assert.Equal(MotorId, Main.AssetPage.Asset.AssetId);
			Assert.False(Main.IsPresented);

			// Settings: 0 is refused with its message, a valid value is saved.
			TapMainItem("Settings");
			_h.WaitForPage<SettingsPage>();
			var maxMeasurements = _h.FindAll<Entry>().First();
			maxMeasurements.Text = "0";
			_h.Tap(_h.Find<Button>("SaveButton"));
			Assert.Equal("Max Number of Measurements must be greater than zero.", _h.Dialog().Message);
			_h.Answer("OK");
			maxMeasurements.Text = "12";
			AppSteps.Tree(AppSteps.Row(_h.CurrentPage, "Max Number of Tasks")).OfType<Entry>().Single().Text = "7";
			_h.Tap(_h.Find<Button>("SaveButton"));
			_h.RunUntil(() => _h.ModalStack.Count == 0, what: "settings closed");

			// Next start: still signed in, the last asset reopened, the setting read back.
			Start();
			_h.WaitForMainPage();
			_h.RunUntil(() => Main.AssetPage.Asset?.AssetId == MotorId, what: "last asset");
			TapMainItem("Settings");
			_h.WaitForPage<SettingsPage>();
			Assert.Equal("12", _h.FindAll<Entry>().First().Text);
			Assert.Equal("7", AppSteps.Tree(AppSteps.Row(_h.CurrentPage, "Max Number of Tasks")).OfType<Entry>().Single().Text);
		}

		[Fact]
		public void SyncFromMainPageResetAndCancelThenSignOut()
		{
			SignIn(rememberMe: true);
			var list = _h.Find<ListView>("AssetSelectorListView");
			_h.RunUntil(() => list.ItemsSource != null, what: "asset menu");
			var items = list.ItemsSource;

			// Sync: the steps show, OK closes the page and the asset menu is rebuilt.
			var steps = new List<string>();
			bool cancelAtFirstStep = false;
			Page pushed = null;
			_h.App.ModalPushed += (s, e) =>
			{
				pushed = e.Modal;
				var label = e.Modal.FindByName<Label>("InfoLabel");
				label.PropertyChanged += (ls, le) =>
				{
					if (le.PropertyName != "Text") return;
					steps.Add(label.Text);
					if (cancelAtFirstStep && label.Text.EndsWith("...") && e.Modal.FindByName<Button>("DismissButton") is var dismiss && dismiss.Text == "Cancel")
						((IButtonController)dismiss).SendClicked();
				};
			};
			var sync = OpenSync();
			var info = sync.FindByName<Label>("InfoLabel");
			WaitForSyncEnd(sync);
			Assert.Contains("Downloading facilities...", steps);
			Assert.Equal("Sync completed successfully.", info.Text);
			_h.Tap(sync.FindByName<Button>("DismissButton"));
			_h.RunUntil(() => _h.ModalStack.Count == 0, what: "sync closed");
			Assert.NotSame(items, list.ItemsSource);

			// Reset Sync asks first, then syncs afresh.
			sync = OpenSync();
			WaitForSyncEnd(sync);
			_h.Tap(sync.FindByName<Button>("ResetSyncButton"));
			_h.Answer("OK");
			_h.RunUntil(() => sync.FindByName<Label>("TitleLabel").Text == "Reset Syncing", what: "reset");
			WaitForSyncEnd(sync);
			Assert.Equal("Sync completed successfully.", sync.FindByName<Label>("InfoLabel").Text);
			Assert.False(SettingsService.ResetSyncRequired);
			_h.Tap(sync.FindByName<Button>("DismissButton"));

			// A failure after the sync (here in its caller's completion) shows on the page instead of ending the app.
			var failing = new SyncPage(completeDelegate: () => throw new InvalidOperationException("No main page."));
			_h.App.MainPage.Navigation.PushModalAsync(failing);
			WaitForSyncEnd(failing);
			Assert.Equal("No main page. Please contact support if you need assistance.", failing.FindByName<Label>("InfoLabel").Text);
			_h.Tap(failing.FindByName<Button>("DismissButton"));

			// Dismissed while it runs (at its first step): the page closes and the sync stops.
			cancelAtFirstStep = true;
			TapMainItem("Sync");
			sync = (SyncPage)pushed;
			_h.RunUntil(() => sync.FindByName<Label>("InfoLabel").Text == "Sync cancelled.", what: "cancelled");
			Assert.Empty(_h.ModalStack);

			// Sign out during a sync: the sync stopped, LoginPage, the stored password forgotten, the database closed;
			// the next start asks for the password again.
			Assert.NotNull(DatabaseService.Instance.GetLastSyncDate());
			var running = SyncService.Instance.Sync(null, System.Threading.CancellationToken.None, false);
			TapMainItem("Sign Out");
			_h.WaitForPage<LoginPage>();
			Assert.True(running.IsCanceled);
			Assert.Equal("tech", _h.Find<Entry>("UsernameEntry").Text);
			Assert.Null(CredentialService.ReadCredentials().Result.Password);
			Assert.Null(DatabaseService.Instance.GetLastSyncDate());
			Start();
			Assert.IsType<LoginPage>(_h.App.MainPage);
		}

		[Fact]
		public void SearchOpensResultsAndUnsavedChangesWarn()
		{
			var main = SignIn();

			// Search by name finds groups, assets and property values.
			List<SearchPage.AbstractResultsListItem> Search(string text)
			{
				if (!(_h.CurrentPage is SearchPage)) TapMainItem("Search");
				_h.WaitForPage<SearchPage>();
				var results = _h.Find<ListView>("ResultsListView");
				results.ItemsSource = null;
				_h.Find<SearchBar>("SearchBar").Text = text;
				_h.RunUntil(() => results.ItemsSource != null, what: "results");
				return results.ItemsSource.Cast<SearchPage.AbstractResultsListItem>().ToList();
			}
			void Open(SearchPage.AbstractResultsListItem item)
			{
				_h.Find<ListView>("ResultsListView").SelectedItem = item;
				_h.RunPending();
			}

			Assert.Equal("Pump House", ((SearchPage.AssetGroupResultsListItem)Assert.Single(Search("pump house"))).AssetGroup.Name);
			var pump = Search("P-101");
			Assert.Contains(pump, r => r is SearchPage.AssetResultsListItem a && a.Asset.AssetId == PumpId);
			var serial = Search("SN-4411");
			Open(Assert.IsType<SearchPage.PropertyResultsListItem>(Assert.Single(serial)));
			_h.RunUntil(() => main.AssetPage.Asset?.AssetId == PumpId, what: "pump opened");
			Assert.Empty(_h.ModalStack);

			// An unsaved note: leaving for sync, search or another asset asks first.
			main.IsPresented = false;
			var notes = main.AssetPage.Children.OfType<NotesPage>().Single();
			main.AssetPage.CurrentPage = notes;
			_h.RunPending();
			_h.Tap(_h.FindAll<Button>().First(b => b.Text == "New"));
			_h.FindAll<Editor>().First().Text = "Seal leaking";
			Assert.True(main.AssetPage.IsNotesDirty);

			TapMainItem("Sync");
			Assert.Equal("You have unsaved changes on the Notes tab that will be lost if you sync.", _h.Dialog().Message);
			_h.Answer("Cancel");
			Assert.Empty(_h.ModalStack);

			Open(Search("Motor").OfType<SearchPage.AssetResultsListItem>().Single());
			Assert.Equal("You have unsaved changes on the Notes tab that will be lost if you select another asset.", _h.Dialog().Message);
			_h.Answer("Cancel");
			Assert.Equal(PumpId, main.AssetPage.Asset.AssetId);

			main.IsPresented = true;
			_h.OpenAsset("Motor M-101");
			_h.Answer("OK");
			_h.RunUntil(() => main.AssetPage.Asset?.AssetId == MotorId, what: "motor opened");
		}
	}
}
