// Shared test piece: starts the stand-in server (stubs/Server) in-process on a free loopback port,
// on a copy of its data file, and presets the device's ServiceUrl_Key preference to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Dalrenix.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Dalrenix.Tests.Harness
{
	public sealed class ServerHarness : IDisposable
	{
		public const string ServiceUrlKey = "ServiceUrl_Key";

		readonly WebApplication _app;
		readonly string _folder = Path.Combine(Path.GetTempPath(), "dalrenix-server-" + Guid.NewGuid().ToString("N"));

		/// <summary>The server's address, ending with '/'.</summary>
		public string Url { get; }
		public string DataFile { get; }
		/// <summary>When set, each request passes through it before the server's endpoint.</summary>
		public Func<HttpContext, Func<Task>, Task> Use { get; set; }

		/// <summary>seed: changes to the server's data before it starts.</summary>
		public ServerHarness(Action<Data> seed = null)
		{
			Directory.CreateDirectory(_folder);
			DataFile = Path.Combine(_folder, "data.json");
			File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), DataFile);
			if (seed != null)
			{
				var data = Data;
				seed(data);
				File.WriteAllText(DataFile, JsonConvert.SerializeObject(data, Formatting.Indented));
			}
			// Started and stopped off the device's main thread, whose queue nobody may be running.
			string url = null;
			_app = System.Threading.Tasks.Task.Run(() => Program.Start(DataFile, out url, 0, (ctx, next) => Use == null ? next() : Use(ctx, next))).Result;
			Url = url;
		}

		/// <summary>The preference to hand AppHarness.Start so the app talks to this server.</summary>
		public IDictionary<string, object> Preferences => new Dictionary<string, object> { { ServiceUrlKey, Url } };

		/// <summary>Sets the server in the stored preferences of a device already booted.</summary>
		public void PresetServiceUrl() => Xamarin.Essentials.Preferences.Set(ServiceUrlKey, Url);

		/// <summary>What the server holds now, as written to its data file.</summary>
		public Data Data => JsonConvert.DeserializeObject<Data>(File.ReadAllText(DataFile));

		/// <summary>Stores a row of this kind on the server as another device's upload would.</summary>
		public void Upload(string kind, object row, string userName, string password)
		{
			using var client = new HttpClient();
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));
			client.PostAsync(Url + "mobile/Sync/" + kind, new StringContent(JsonConvert.SerializeObject(row), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
		}

		public void Dispose()
		{
			System.Threading.Tasks.Task.Run(() => _app.StopAsync()).Wait();
			try { Directory.Delete(_folder, true); } catch (IOException) { }
		}
	}
}
