// Stand-in for Xamarin.Essentials Preferences and SecureStorage: values live in a file of the
// device's data folder (Android shared_prefs style XML), so they outlast the run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Xamarin.Essentials
{
	internal static class KeyValueFile
	{
		static readonly object Gate = new object();

		static string PathOf(string file) => Path.Combine(DeviceState.DataFolder, file);

		static Dictionary<string, string> Load(string file)
		{
			string path = PathOf(file);
			if (!File.Exists(path))
				return new Dictionary<string, string>();
			return XDocument.Load(path).Root.Elements("string")
				.ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
		}

		static void Save(string file, Dictionary<string, string> values)
		{
			Directory.CreateDirectory(DeviceState.DataFolder);
			new XDocument(new XElement("map", values.Select(kv => new XElement("string", new XAttribute("name", kv.Key), kv.Value))))
				.Save(PathOf(file));
		}

		public static string Get(string file, string key)
		{
			lock (Gate)
				return Load(file).TryGetValue(key, out var value) ? value : null;
		}

		public static void Set(string file, string key, string value)
		{
			lock (Gate)
			{
				var values = Load(file);
				if (value == null)
					values.Remove(key);
				else
					values[key] = value;
				Save(file, values);
			}
		}
	}

	public static class Preferences
	{
		const string File = "preferences.xml";

		static T Get<T>(string key, T defaultValue)
		{
			string value = KeyValueFile.Get(File, key);
			return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);
		public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);
		public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);

		public static void Set(string key, string value) => KeyValueFile.Set(File, key, value);
		public static void Set(string key, bool value) => KeyValueFile.Set(File, key, value.ToString(CultureInfo.InvariantCulture));
		public static void Set(string key, int value) => KeyValueFile.Set(File, key, value.ToString(CultureInfo.InvariantCulture));
	}

	public static class SecureStorage
	{
		/// <summary>
		/// Values are kept unencrypted in the same plain XML form as Preferences, whereas
		/// Xamarin.Essentials encrypts SecureStorage values with a key held in the Android
		/// KeyStore.
		/// </summary>
		const string File = "securestorage.xml";

		public static Task<string> GetAsync(string key) => Task.FromResult(KeyValueFile.Get(File, key));

		public static Task SetAsync(string key, string value)
		{
			// A null value removes the key here; Xamarin.Essentials throws ArgumentNullException
			// for it.
			KeyValueFile.Set(File, key, value);
			return Task.CompletedTask;
		}

		public static bool Remove(string key)
		{
			bool had = KeyValueFile.Get(File, key) != null;
			KeyValueFile.Set(File, key, null);
			return had;
		}
	}
}
