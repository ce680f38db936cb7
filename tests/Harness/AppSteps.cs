// Shared steps of the app-level tests on AppHarness: the sign-in on LoginPage up to the synced
// MainPage, opening an asset from the asset menu and showing one of its tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrenix.Mobile.Xam.Pages;
using Xamarin.Forms;

namespace Dalrenix.Tests.Harness
{
	public static class AppSteps
	{
		static readonly TimeSpan SyncTimeout = TimeSpan.FromSeconds(60);

		/// <summary>Types the credentials on LoginPage (waiting for it) and taps its button.</summary>
		public static void LogIn(this AppHarness h, string user, string password, bool rememberMe = false)
		{
			h.WaitForPage<LoginPage>();
			h.Find<Entry>("UsernameEntry").Text = user;
			h.Find<Entry>("PasswordEntry").Text = password;
			h.Find<Switch>("RememberMeSwitch").IsToggled = rememberMe;
			h.Tap(h.Find<Button>("LoginButton"));
		}

		/// <summary>Waits for MainPage with no page over it, as it shows after the first sync.</summary>
		public static MainPage WaitForMainPage(this AppHarness h)
		{
			h.RunUntil(() => h.App.MainPage is MainPage && h.ModalStack.Count == 0, SyncTimeout, "the main page after the first sync");
			return (MainPage)h.App.MainPage;
		}

		/// <summary>Signs in on LoginPage, waits for the synced MainPage and closes its asset menu
		/// (as a swipe does) to show the toolbar.</summary>
		public static MainPage SignIn(this AppHarness h, string user, string password)
		{
			h.LogIn(user, password);
			var main = h.WaitForMainPage();
			main.IsPresented = false;
			return main;
		}

		/// <summary>Closes the asset menu (as a swipe does), taps Sync in the toolbar, waits for the
		/// sync to end well and closes its page.</summary>
		public static void Sync(this AppHarness h)
		{
			((MainPage)h.App.MainPage).IsPresented = false;
			h.TapToolbarItem("Sync");
			h.RunUntil(() => h.Find<Button>("DismissButton").Text == "OK", SyncTimeout, "the sync");
			Xunit.Assert.Equal("Sync completed successfully.", h.Find<Label>("InfoLabel").Text);
			h.Tap(h.Find<Button>("DismissButton"));
			h.RunUntil(() => h.ModalStack.Count == 0, what: "the sync page to close");
		}

		/// <summary>Taps the rows named in the asset menu, one selector after another, as a user does.</summary>
		public static void OpenAsset(this AppHarness h, params string[] names)
		{
			foreach (var name in names)
			{
				var list = Tree(((MainPage)h.App.MainPage).CurrentAssetSelector).OfType<ListView>().Single();
				h.RunUntil(() => list.ItemsSource?.Cast<object>().Any(i => Name(i) == name) == true, what: "row " + name);
				h.TapItem(list, list.ItemsSource.Cast<object>().Single(i => Name(i) == name));
			}
		}

		static string Name(object item) => (string)item.GetType().GetProperty("Name").GetValue(item);

		/// <summary>Shows the open asset's tab T.</summary>
		public static T ShowTab<T>(this AppHarness h) where T : Page
		{
			var assetPage = ((MainPage)h.App.MainPage).AssetPage;
			var tab = assetPage.Children.OfType<T>().Single();
			assetPage.CurrentPage = tab;
			h.RunPending();
			return tab;
		}

		/// <summary>An element and all below it, in tree order.</summary>
		public static IEnumerable<Element> Tree(Element element) =>
			new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Tree));

		/// <summary>The row of a prompt: the innermost grid holding it.</summary>
		public static Grid Row(Page page, string prompt) =>
			Tree(page).OfType<Grid>().Last(g => Tree(g).OfType<Label>().Any(l => l.FormattedText?.ToString().Contains(prompt + ": ") == true));
	}
}
