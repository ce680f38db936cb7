// Keeps the signed-in user's credentials in the device's secure storage, as one JSON value.
using Dalrenix.Mobile.Xam.Models;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Dalrenix.Mobile.Xam.Services
{
	internal static class CredentialService
	{
		private const string CredentialsKey = "Credentials_Key";

		/// <summary>
		/// Held by UserService around every read and write. A Mutex is re-entrant for the thread
		/// that holds it and must be released by that thread, so reads and writes here complete
		/// before they return.
		/// </summary>
		public static readonly Mutex CredentialsLock = new Mutex();

		/// <summary>
		/// Null when nothing is stored or the stored value cannot be read.
		/// </summary>
		public static Task<MobileCredentials> ReadCredentials()
		{
			try
			{
				string json = SecureStorage.GetAsync(CredentialsKey).GetAwaiter().GetResult();
				return Task.FromResult(json == null ? null : JsonConvert.DeserializeObject<MobileCredentials>(json));
			}
			catch (Exception)
			{
				return Task.FromResult<MobileCredentials>(null);
			}
		}

		public static Task WriteCredentials(MobileCredentials credentials)
		{
			SecureStorage.SetAsync(CredentialsKey, JsonConvert.SerializeObject(credentials)).GetAwaiter().GetResult();
			return Task.CompletedTask;
		}

		public static void DeleteCredentials()
		{
			SecureStorage.Remove(CredentialsKey);
		}
	}
}
