/*
 * Runs the sign-in screen, which needs a service URL from a scanned QR code before it sends a
 * username and password to the user service. On appearing, it fills in the stored username. If no
 * service URL is saved, it opens the scanner once on its own. After a successful login, it
 * reinitializes the database. It then either shows a modal sync page first or goes straight to the
 * main page, where it may start a background auto-sync. Three buttons copy the height and width of
 * their labels whenever those change.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.UiComponents;
using System.Collections.Generic;
using Dalrenix.Mobile.Xam.UiComponents.BarcodeScanner;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Models;
using System.ComponentModel;

namespace Dalrenix.Mobile.Xam.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginPage : SafeInsetPage
	{
		/// <summary>
		/// Counts taps on the version button. The eighth tap resets the count and replaces the main
		/// page with a device info page.
		/// </summary>
		private volatile int VersionClickCount;

		private readonly bool ShouldAutoSync;

		/// <summary>
		/// Set before the first automatic scan, because OnAppearing runs again each time the page
		/// reappears, such as when the scanner modal closes. Without it, the scanner would reopen
		/// in a loop. The QR button still allows a manual rescan.
		/// </summary>
		private bool ScannerOpened;

		public LoginPage(bool shouldAutoSync)
		{
			ShouldAutoSync = shouldAutoSync;
			InitializeComponent();

			PropertyChanged += LoginPage_PropertyChanged;

			VersionLabel.Text = $"Version: {App.CurrentApp.Version}";
			VersionLabel.PropertyChanged += VersionLabel_PropertyChanged;
			VersionLabelButton.Clicked += VersionLabel_Clicked;

			LoginButton.Clicked += LoginButton_Clicked;

			SupportButton.Clicked += SupportButton_Clicked;
			SupportLabel.PropertyChanged += SupportLabel_PropertyChanged;

			ScanQrButton.Clicked += ScanQrButton_Clicked;
			ScanQrLabel.PropertyChanged += ScanQrLabel_PropertyChanged;

			UsernameEntry.TextChanged += Entry_TextChanged;
			PasswordEntry.TextChanged += Entry_TextChanged;

			// Next moves focus from the username entry to the password entry. Done on the password
			// starts a login only when the password text is not null or empty.
			UsernameEntry.Next = PasswordEntry;
			PasswordEntry.DoneCommand = new Command<string>(async (text) =>
			{
				if (!string.IsNullOrEmpty(text))
				{
					await Login();
				}
			});
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// Reloaded on every appearance, so the field shows the username the user service
			// currently holds.
			UsernameEntry.Text = UserService.Instance.UserName;

			if (SettingsService.ServiceUrl == null && !ScannerOpened)
			{
				ScannerOpened = true;
				await ScanServiceUrl();
			}
		}

		private void LoginPage_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (SafeInsetsProperty.PropertyName.Equals(e.PropertyName))
			{
				// Keeps the page content out of the unsafe screen areas by copying the insets into
				// Padding whenever they change.
				Padding = SafeInsets;
			}
		}

		private void VersionLabel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (HeightProperty.PropertyName.Equals(e.PropertyName))
			{
				VersionLabelButton.HeightRequest = VersionLabel.Height;
			}
			else if (WidthProperty.PropertyName.Equals(e.PropertyName))
			{
				VersionLabelButton.WidthRequest = VersionLabel.Width;
			}
		}

		private void VersionLabel_Clicked(object sender, EventArgs e)
		{
			// Because of the pre-increment, taps one to seven only count up, and tap eight opens
			// the page.
			if (++VersionClickCount == 8)
			{
				VersionClickCount = 0;
				Application.Current.MainPage = new DeviceInfoPage(this);
			}
		}

		private async void LoginButton_Clicked(object sender, EventArgs e)
		{
			await Login();
		}

		private void SupportLabel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (HeightProperty.PropertyName.Equals(e.PropertyName))
			{
				SupportButton.HeightRequest = SupportLabel.Height;
			}
			else if (WidthProperty.PropertyName.Equals(e.PropertyName))
			{
				SupportButton.WidthRequest = SupportLabel.Width;
			}
		}

		private void ScanQrLabel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (HeightProperty.PropertyName.Equals(e.PropertyName))
			{
				ScanQrButton.HeightRequest = ScanQrLabel.Height;
			}
			else if (WidthProperty.PropertyName.Equals(e.PropertyName))
			{
				ScanQrButton.WidthRequest = ScanQrLabel.Width;
			}
		}

		private async void SupportButton_Clicked(object sender, EventArgs e)
		{
			await Xamarin.Essentials.Browser.OpenAsync(new Uri("https://www.vendor.example/support"));
		}

		private async void ScanQrButton_Clicked(object sender, EventArgs e)
		{
			await ScanServiceUrl();
		}

		/// <summary>
		/// Returns at once if the scanner permissions are not granted. The scanner accepts only QR
		/// codes. Its callback saves the code as the service URL only when IsServiceUrl accepts it,
		/// and otherwise shows an error alert.
		/// </summary>
		private async Task ScanServiceUrl()
		{
			if (!await ScannerPage.VerifyPermissions())
			{
				return;
			}

			await Navigation.PushModalAsync(new ScannerPage(async (barcode) =>
			{
				if (IsServiceUrl(barcode.Code))
				{
					SettingsService.ServiceUrl = barcode.Code;
				}
				else
				{
					await DisplayAlert("Error",
						"The QR code you scanned is not a valid Dalrenix QR code.", "OK");
				}
			},
			"Please scan your Dalrenix QR code.",
			"Your Dalrenix QR code can be found in the Dalrenix desktop application settings.",
			new List<BarcodeFormat> { BarcodeFormat.QRCode },
			new QrCodeReticle()));
		}

		/// <summary>
		/// Accepts only an https URL on one of two fixed hosts. Its path must be a letters-only
		/// segment, which may be empty because of the star, then xamarinService, then v and one or
		/// more digits, then a closing slash. For example, a path of /abc/xamarinService/v2/
		/// matches, but /abc/xamarinService/v2 without the final slash does not.
		/// </summary>
		private bool IsServiceUrl(string qrCode)
		{
			return Regex.IsMatch(qrCode, @"^https\:\/\/portal-dev\.vendor\.example\/([a-zA-Z]*)\/xamarinService\/v([0-9]+)\/$") ||
				Regex.IsMatch(qrCode, @"^https\:\/\/portal\.vendor\.example\/([a-zA-Z]*)\/xamarinService\/v([0-9]+)\/$");
		}

		/// <summary>
		/// Checks the service URL, then the username, then the password. Each failure sets the
		/// status text and returns before the form is disabled.
		/// </summary>
		private async Task Login()
		{
			StatusLabel.Text = "Signing in...";
			StatusLabel.IsVisible = true;

			if (string.IsNullOrEmpty(SettingsService.ServiceUrl))
			{
				StatusLabel.Text = "Please scan your Dalrenix QR code using the button below.";
				UsernameEntry.Unfocus();
				PasswordEntry.Unfocus();
				return;
			}

			string username = UsernameEntry.Text;
			string password = PasswordEntry.Text;

			if (string.IsNullOrEmpty(username))
			{
				StatusLabel.Text = "Please enter your username";
				UsernameEntry.Focus();
				return;
			}

			if (string.IsNullOrEmpty(password))
			{
				StatusLabel.Text = "Please enter your password";
				PasswordEntry.Focus();
				return;
			}

			// Disabled during the validation call so a second login cannot start. It is enabled
			// again only on failure, since success leads away from this page.
			SetFormIsEnabled(false);

			ValidateUserResult validateUserResult =
				await UserService.Instance.ValidateUser(
					username,
					password,
					rememberMe: RememberMeSwitch.IsToggled);

			if (!validateUserResult.Success)
			{
				StatusLabel.Text = validateUserResult.ErrorMessage;

				SetFormIsEnabled(true);

				// The password is cleared and refocused after a failed attempt, while the username
				// is kept.
				PasswordEntry.Text = string.Empty;
				PasswordEntry.Focus();
				return;
			}

			// Reinitialized after a successful validation and before the last sync date is read,
			// so the check below uses the fresh database.
			DatabaseService.ReinitializeDatabase();

			// A full sync runs before the main page when a reset is flagged or no sync has ever
			// been recorded.
			if (SettingsService.ResetSyncRequired ||
				DatabaseService.Instance.GetLastSyncDate() == null)
			{
				await LoadMainPageAfterSync();
			}
			else
			{
				LoadMainPage();

				if (ShouldAutoSync)
				{
					// The sync task is started and not awaited, so the main page shows at once.
					SyncService.Instance.AutoSyncIfNecessary().Forget();
				}
			}
		}

		private void SetFormIsEnabled(bool isEnabled)
		{
			LoginButton.IsEnabled = isEnabled;
			UsernameEntry.IsEnabled = isEnabled;
			PasswordEntry.IsEnabled = isEnabled;
			RememberMeSwitch.IsEnabled = isEnabled;
		}

		private async Task LoadMainPageAfterSync()
		{
			// Completing and dismissing the sync page both lead to the main page, and this sync
			// page does not offer a sync reset.
			await Navigation.PushModalAsync(new SyncPage(
					completeDelegate: LoadMainPage,
					dismissDelegate: LoadMainPage,
					canResetSync: false));
		}

		private async void LoadMainPage()
		{
			// Guards against building a second main page if this method is called more than once.
			if (!(Application.Current.MainPage is MainPage))
			{
				Application.Current.MainPage = new MainPage();

				if (!DatabaseService.Instance.HasConfigurationData())
				{
					await Application.Current.MainPage.DisplayAlert("No Facilities", "It looks like you don't have any facilities. To configure your data, please use the Dalrenix desktop application.", "OK");
				}
			}
		}

		/// <summary>
		/// The login button is enabled only while both fields hold text that is not just
		/// whitespace.
		/// </summary>
		private void Entry_TextChanged(object sender, EventArgs e)
		{
			LoginButton.IsEnabled =
				!string.IsNullOrWhiteSpace(UsernameEntry.Text) &&
				!string.IsNullOrWhiteSpace(PasswordEntry.Text);
		}
	}
}
