using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Localization;
using Dalrenix.Mobile.Xam.Pages;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Mobile.Xam.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam
{
	public partial class App : Application
	{
		public const string AppName = "Dalrenix";
		public readonly string Version;

		private const string DebugFcmTopic = "Test";
		private readonly Dictionary<OSAppTheme, ResourceDictionary> _themeResources;

		public static App CurrentApp { get; private set; }

		public static bool IsDarkMode() => Application.Current.RequestedTheme == OSAppTheme.Dark;

		public App(string version, Dictionary<OSAppTheme, ResourceDictionary> themeResources, bool isNotificationTapped)
		{
			// A launch from a tapped notification skips the automatic sync, so the notification
			// handler can offer its own sync prompt instead.
			bool shouldAutoSync = !isNotificationTapped;

			InitializeComponent();
			_themeResources = themeResources;
			RequestedThemeChanged += ThemeChanged;
			// Applies the starting theme; the event above fires only on later changes.
			RefreshTheme();

			if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android)
			{
				ILocalize localize = DependencyService.Get<ILocalize>();
				var current = localize.GetCurrentCultureInfo();
				localize.SetLocale(current);
#if DEBUG
				DependencyService.Get<AbstractFirebaseCloudMessagingService>().SubscribeTopic(DebugFcmTopic);
#endif
			}

			MainPage = new BusyPage();
			this.Version = version;
			MessagingCenter.Subscribe<MainPage>(this, "MainPageLoaded", HandleMainPageLoaded);
			CurrentApp = this;

			if (SettingsService.FirstAppRun)
			{
				UserService.Instance.DeleteCredentials();
				SettingsService.FirstAppRun = false;
			}

			if (UserService.Instance.HasRememberedCredentials())
			{
                // From here on, MainPage stays the BusyPage until the queued main-thread work
                // below picks sync or main page.
                DatabaseService.ReinitializeDatabase();
                Task.Run(() => Device.BeginInvokeOnMainThread(async () =>
                {
                    // A pending reset or a device that has never synced must finish a sync before
                    // the main page loads.
                    if (SettingsService.ResetSyncRequired || !DatabaseService.Instance.GetLastSyncDate().HasValue)
                    {
                        await LoadMainPageAfterSync();
                    }
                    else
                    {
                        LoadMainPage();

                        if (shouldAutoSync)
                        {
                            SyncService.Instance.AutoSyncIfNecessary().Forget();
                        }
                    }
                })).Forget();
            }
			else
			{
				MainPage = new LoginPage(shouldAutoSync);
			}
		}

		/// <summary>
		/// Called when the user taps a notification.
		/// </summary>
		public async void NotificationTapped(MobileNotification notification)
		{
			await Task.Run(() =>
			{
				//it's possible that the user tapped a notification from the status bar,
				//before this app has been initialized, or even before the login page shows.
				//so we need to subscribe to this event, fire when _mainPage loads, and then
				//initialize the app accordingly.
				DateTime now = DateTime.Now;
				// Blocks this worker thread until MainPage sends "MainPageLoaded"; the event stays
				// signalled, so later taps pass straight through.
				_mainPageLoaded.WaitOne();

				DateTime? lastSyncDate = DatabaseService.Instance.GetLastSyncDate();
				// Only push notifications prompt a sync, and only if the device never synced or
				// last synced before the tap.
				bool shouldSync = notification.IsPush && (!lastSyncDate.HasValue || now > lastSyncDate.Value);

				Device.BeginInvokeOnMainThread(async () =>
				{
					if (notification.ShouldAlert)
					{
						await MainPage.DisplayAlert(notification.Title, notification.Body, "OK");
					}

					if (string.IsNullOrEmpty(notification.ObjectType) || notification.ObjectId == null)
					{
						//no data to act on
						return;
					}

					//close out whatever modals are open, if any
					await PopAllModalPages();
					
					// Lower-cased so that "Task" and "TASK" reach the "task" case.
					string objectType = notification.ObjectType.ToLower();
					Guid objectId = notification.ObjectId.Value;

					if (shouldSync)
					{
						shouldSync = await MainPage.DisplayAlert("Warning",
							$"You may not have the most recent version of this {objectType} on your device. Would you like to sync now?", "Yes", "No");
					}

					if (shouldSync)
					{
						await MainPage.Navigation.PushModalAsync(new SyncPage(
							async () =>
							{
								await NavigateToObject(objectType, objectId);
							},
							async () =>
							{
								//in the event they user backs out of sync, we still try to go to the object, but this may not work
								//if the initial sync failed (since this was occuring in startup)
								await NavigateToObject(objectType, objectId);
							}));
					}
					else
					{
						await NavigateToObject(objectType, objectId);
					}
				});
			});
		}
		
		private void ThemeChanged(object sender, AppThemeChangedEventArgs e)
		{
			RefreshTheme();
		}

		private void RefreshTheme()
		{
			// Cleared first so only one theme dictionary is ever merged; a theme missing from the
			// map throws KeyNotFoundException.
			Resources.MergedDictionaries.Clear();
			Resources.MergedDictionaries.Add(_themeResources[RequestedTheme]);
		}

		private async Task PopAllModalPages()
		{
			while (MainPage.Navigation.ModalStack.Count > 0)
			{
				await MainPage.Navigation.PopModalAsync();
			}
		}
		
		private void LoadMainPage()
		{
			MainPage = new MainPage();
		}

		private async Task NavigateToObject(string objectType, Guid objectId)
		{
			await PopAllModalPages();

			// Unknown object types do nothing, after the modal pages have already been closed.
			switch (objectType)
			{
				case "task":
					await OpenTask(objectId);
					break;
			}
		}

		private async Task OpenTask(Guid taskId)
		{
			MobileTask task = (await DatabaseService.Instance.GetTasks(taskId: taskId))?.FirstOrDefault();

			if (task == null)
			{
				await MainPage.DisplayAlert("Task Not Available", "This task is not currently available on your device.", "OK");
				return;
			}

			// If the root page is not a MainPage, the task is found but not opened.
			if (MainPage is MainPage mp)
			{
				await mp?.OpenTask(task);
			}
		}

		private async Task LoadMainPageAfterSync()
		{
			await MainPage.Navigation.PushModalAsync(
				new SyncPage(LoadMainPage, LoadMainPage));	//sync complete and sync dismiss. the point is to load the main page
		}

		private void HandleMainPageLoaded(MainPage sender)
		{
			_mainPageLoaded.Set();
		}

		private readonly ManualResetEvent _mainPageLoaded = new ManualResetEvent(false);
	}
}
