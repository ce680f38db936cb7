// Tests of the app's start on the device stand-in, started as AndroidHost starts it.
using System.Collections.Generic;
using Android;
using Dalrenix.Mobile.Xam;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Tests.Harness;
using Xamarin.Forms;
using Xunit;

namespace Dalrenix.Tests
{
	public class DroidAppTests
	{
		/// <summary>
		/// The tests that use this address never sign in, so no server has to answer at it.
		/// </summary>
		static readonly Dictionary<string, object> LocalServer = new Dictionary<string, object> { ["ServiceUrl_Key"] = "http://127.0.0.1:9/" };

		[Fact]
		public void StartWithoutStoredCredentialsShowsLoginPage()
		{
			// Disposing the harness at the end of the test ends any running sync and deletes the
			// data folder.
			using var h = AppHarness.Start(LocalServer);
			h.WaitForPage<LoginPage>();
			Assert.Contains("appearing LoginPage", h.Log);
		}

		[Fact]
		public void ThemeChangeSwapsThePalette()
		{
			using var h = AppHarness.Start(LocalServer);
			// The colour is read again after each mode change, so each assert sees whatever
			// dictionary is current at that moment.
			Color TitleColor() => (Color)(h.App.Resources.TryGetValue("TitleColor", out var value) ? value : null);
			Assert.Equal(AppColors.DalrenixBlue, TitleColor());
			Assert.False(App.IsDarkMode());

			// Switching the device to night mode must both flip IsDarkMode and swap TitleColor.
			DeviceHost.SetNightMode(true);
			Assert.True(App.IsDarkMode());
			Assert.Equal(AppColors.DalrenixBrightBlue, TitleColor());
			// Exactly one merged dictionary after the switch shows that the palette was replaced,
			// not stacked on the old one.
			Assert.Single(h.App.Resources.MergedDictionaries);

			// Turning night mode off brings the light colour back.
			DeviceHost.SetNightMode(false);
			Assert.Equal(AppColors.DalrenixBlue, TitleColor());
		}

		[Fact]
		public void PushMessageShowsANotificationWhoseTapReopensTheApp()
		{
			using var server = new ServerHarness();
			// The server's Preferences point the app at that server.
			using var h = AppHarness.Start(server.Preferences);
			var activity = h.Activity;
			// At start the app subscribes to a messaging topic, and the log records that.
			Assert.Contains("FirebaseMessaging: subscribe Test", h.Log);
			// This message has a notification part (title and body) plus the ShouldAlert data
			// flag.
			DeviceHost.ReceivePush(new Firebase.Messaging.RemoteMessage("m-1", "Inspection due", "Pump 7 is due",
				new Dictionary<string, string> { ["ShouldAlert"] = "true" }));

			var notification = Assert.Single(DeviceHost.Notifications).Value;
			Assert.Equal(("Inspection due", "Pump 7 is due"), (notification.Title, notification.Text));

			// Tapping the notification returns to the same activity and clears the notification.
			DeviceHost.Tap(notification);
			Assert.Same(activity, DeviceHost.CurrentActivity);
			Assert.Empty(DeviceHost.Notifications);

			// App.NotificationTapped waits for the main page, which comes after sign-in and the first sync.
			h.WaitForPage<LoginPage>();
			// No dialog shows before sign-in, even though the tap has already happened.
			Assert.Empty(DeviceHost.Dialogs);
			// SignIn waits for the synced main page. Only then does the tapped message's dialog
			// appear.
			h.SignIn("tech", "tech123");
			var dialog = h.Dialog();
			Assert.Equal(("Inspection due", "Pump 7 is due"), (dialog.Title, dialog.Message));
			h.Answer("OK");

			// A data-only message, with no notification part, is shown too and its tap brings its data.
			DeviceHost.ReceivePush(new Firebase.Messaging.RemoteMessage("m-2",
				new Dictionary<string, string> { ["Title"] = "Tasks changed", ["Body"] = "Sync to see them", ["ShouldAlert"] = "true" }));
			// A message with only data takes its title and body from the Title and Body keys.
			DeviceHost.Tap(Assert.Single(DeviceHost.Notifications).Value);
			dialog = h.Dialog();
			Assert.Equal(("Tasks changed", "Sync to see them"), (dialog.Title, dialog.Message));
			h.Answer("OK");
		}
	}
}
