/*
 * Holds the signed-in user's credentials in memory for the whole app and checks a user name and
 * password, against the web service when online or against the stored copy when offline. One
 * shared instance loads the stored credentials at start-up. ValidateUser, ForgetPassword and
 * DeleteCredentials then change the in-memory copy and the stored one together. Every read and
 * write of the credentials runs under CredentialService.CredentialsLock.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Models;
using Dalrenix.Mobile.Xam.Utilities;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Services
{
	public sealed class UserService
	{
		public static readonly UserService Instance = new UserService();

		private MobileCredentials _currentCredentials;

		private UserService()
		{
			// Not awaited, so the constructor can return while the stored credentials are still
			// loading.
			LoadCredentials().Forget();
		}

		public string UserName
		{
			get
			{
				// Each property takes the lock only to read one field; with no credentials loaded
				// it gives null, and RememberMe gives false.
				CredentialService.CredentialsLock.WaitOne();

				try
				{
					return _currentCredentials?.UserName;
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}
			}
		}

		public string Password
		{
			get
			{
				CredentialService.CredentialsLock.WaitOne();

				try
				{
					return _currentCredentials?.Password;
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}
			}
		}
		
		public Guid? UserId
		{
			get
			{
				CredentialService.CredentialsLock.WaitOne();
				Guid? userId;

				try
				{
					userId = _currentCredentials?.UserId;
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}

				return userId;
			}
		}

		public Guid? CompanyId
		{
			get
			{
				CredentialService.CredentialsLock.WaitOne();
				Guid? companyId;

				try
				{
					companyId = _currentCredentials?.CompanyId;
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}

				return companyId;
			}
		}

		public Role Role
		{
			get
			{
				CredentialService.CredentialsLock.WaitOne();

				try
				{
					return _currentCredentials?.Role;
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}
			}
		}

		public bool IsAdministrator
		{
			get
			{
				// Reads Role twice, taking the lock each time, and matches "Owner" or
				// "Administrator" in any letter case; a null role is not an administrator.
				return "Owner".Equals(Role?.Name, StringComparison.OrdinalIgnoreCase) ||
					"Administrator".Equals(Role?.Name, StringComparison.OrdinalIgnoreCase);
			}
		}

		public bool RememberMe
		{
			get
			{
				CredentialService.CredentialsLock.WaitOne();
				bool rememberMe;

				try
				{
					rememberMe = _currentCredentials?.RememberMe == true;
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}

				return rememberMe;
			}
		}

		public bool HasRememberedCredentials()
		{
			CredentialService.CredentialsLock.WaitOne();

			try
			{
				// True only when a non-blank user name and password, a company and RememberMe are
				// all present; after ForgetPassword clears Password, for example, this is false.
				return !string.IsNullOrWhiteSpace(UserName) &&
					!string.IsNullOrWhiteSpace(Password) &&
					CompanyId != null &&
					RememberMe;
			}
			finally
			{
				CredentialService.CredentialsLock.ReleaseMutex();
			}
		}

		public void DeleteCredentials()
		{
			CredentialService.CredentialsLock.WaitOne();

			try
			{
				_currentCredentials = null;
				CredentialService.DeleteCredentials();
			}
			finally
			{
				CredentialService.CredentialsLock.ReleaseMutex();
			}
		}

		public async Task ForgetPassword()
		{
			CredentialService.CredentialsLock.WaitOne();

			try
			{
				// Works from the stored credentials, not the in-memory copy. With none stored
				// nothing changes; otherwise the user name and ids stay and only the password and
				// RememberMe are cleared.
				MobileCredentials credentials = await CredentialService.ReadCredentials();

				if (credentials == null)
				{
					return;
				}

				credentials.Password = null;
				credentials.RememberMe = false;
				_currentCredentials = credentials;
				await CredentialService.WriteCredentials(credentials);
			}
			finally
			{
				CredentialService.CredentialsLock.ReleaseMutex();
			}
		}

		public async Task<ValidateUserResult> ValidateUser(string userName,
			string password,
			bool rememberMe,
			bool forceNetworkValidation = false)
		{
			MobileCredentials credentials = null;
			bool validated = false;
			string errorMessage = null;

			// With internet access the service decides; without it only a user whose credentials
			// are already stored can sign in.
			if (Connectivity.NetworkAccess == NetworkAccess.Internet)
			{
				using (HttpClient client = new HttpClient())
				{
					using (HttpResponseMessage response = await client.PostAsync(new Uri($"{SettingsService.ServiceUrl}mobile/ValidateUser"),
						new StringContent(JsonConvert.SerializeObject(new ValidateMobileUserParameters
						{
							UserName = userName,
							Password = password
						}), Encoding.UTF8, "application/json")))
					{
						// The body is read only when it is JSON, whatever the status code; any
						// other or missing content type gives the unknown service error.
						if (response.Content?.Headers.ContentType?.MediaType == "application/json")
						{
							string contentString = await response.Content.ReadAsStringAsync();
							ApiResponse<User> result = await Task.Run(() => JsonConvert.DeserializeObject<ApiResponse<User>>(contentString));

							// A non-empty Message is a failure and becomes the error text, and
							// nothing is saved.
							if (!string.IsNullOrEmpty(result.Message))
							{
								errorMessage = result.Message;
							}
							else
							{
								validated = true;
								User user = result.Data;

								// The user name and ids come from the service's answer, while the
								// password is the one passed in, which the offline path later
								// compares against.
								await SaveCredentials(new MobileCredentials
								{
									UserName = user.UserName,
									Password = password,
									UserId = user.UserId,
									CompanyId = user.CompanyId,
									Role = user.Role,
									RememberMe = rememberMe
								});
							}
						}
						else
						{
							errorMessage = $"Failed to validate user. An unknown service error occurred.";
						}
					}
				}
			}
			else
			{
				CredentialService.CredentialsLock.WaitOne();

				try
				{
					// When forceNetworkValidation is true, || stops before the assignment, so the
					// store is never read and credentials stays null.
					if (forceNetworkValidation || (credentials = await CredentialService.ReadCredentials()) == null)
					{
						errorMessage = $"Failed to validate user. An internet connection is required.";
					}
					else if (credentials.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase) &&
						credentials.Password == password)
					{
						// The user name matched ignoring case and the password matched exactly;
						// only RememberMe is taken from this call before saving.
						validated = true;
						credentials.RememberMe = rememberMe;
						await SaveCredentials(credentials);
					}
					else
					{
						errorMessage = $"Failed to validate user. Incorrect email or password.";
					}
				}
				finally
				{
					CredentialService.CredentialsLock.ReleaseMutex();
				}
			}

			return new ValidateUserResult
			{
				Success = validated,
				ErrorMessage = errorMessage
			};
		}

		private async Task LoadCredentials()
		{
			CredentialService.CredentialsLock.WaitOne();

			try
			{
				_currentCredentials = await CredentialService.ReadCredentials();
			}
			finally
			{
				CredentialService.CredentialsLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Replaces the in-memory copy and the stored one under the lock, for both the online and
		/// offline paths of ValidateUser.
		/// </summary>
		private async Task SaveCredentials(MobileCredentials credentials)
		{
			CredentialService.CredentialsLock.WaitOne();

			try
			{
				_currentCredentials = credentials;
				await CredentialService.WriteCredentials(credentials);
			}
			finally
			{
				CredentialService.CredentialsLock.ReleaseMutex();
			}
		}
	}
}
