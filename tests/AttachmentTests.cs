// Tests of the attachment and form-PDF services: the shared app's bases with the Android head's AttachmentService and
// FormPdfService on the stand-in device, joined to the database and the stand-in server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Models;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using Newtonsoft.Json;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using UglyToad.PdfPig;
using Xunit;

namespace Dalrenix.Tests
{
	public class AttachmentTests : IDisposable
	{
		readonly AppHarness _device = AppHarness.StartDevice();
		readonly MobileAsset _asset;
		ServerHarness _server;

		static AbstractAttachmentService Attachments => DependencyService.Get<AbstractAttachmentService>();
		static DatabaseService Db => DatabaseService.Instance;

		public AttachmentTests()
		{
			// No server is running yet, so the network is turned off while credentials are written
			// and validated offline. It is set back to Internet before anything downloads, because
			// DeviceState is static and shared with later tests.
			DeviceState.NetworkAccess = NetworkAccess.None;
			CredentialService.WriteCredentials(new MobileCredentials { UserName = "admin", Password = "admin123", UserId = Guid.NewGuid(), CompanyId = Guid.NewGuid() }).Wait();
			Assert.True(UserService.Instance.ValidateUser("admin", "admin123", true).Result.Success);
			DeviceState.NetworkAccess = NetworkAccess.Internet;
			DatabaseService.ReinitializeDatabase();
			// UserService.Instance.CompanyId is set by the successful ValidateUser above; if that
			// step were skipped, .Value on a null CompanyId would throw.
			var group = Db.InsertAssetGroup(new MobileAssetGroup { AssetGroupId = Guid.NewGuid(), Name = "Plant", CompanyId = UserService.Instance.CompanyId.Value });
			_asset = Db.InsertAsset(new MobileAsset { AssetId = Guid.NewGuid(), AssetGroup = group, AssetType = new AssetType { AssetTypeId = Guid.NewGuid() }, Name = "P1", CompanyId = group.CompanyId });
		}

		public void Dispose()
		{
			_server?.Dispose();
			_device.Dispose();
		}

		/// <summary>Starts the stand-in server for the app and posts what another device uploaded.</summary>
		void Upload(string path, HttpContent content)
		{
			// The server is created on first use and reused, so a test that built _server itself
			// uploads to the same instance. Each post must succeed or the test fails here.
			_server ??= new ServerHarness();
			_server.PresetServiceUrl();
			using var client = new HttpClient();
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin123")));
			Assert.True(client.PostAsync(_server.Url + "mobile/" + path, content).Result.IsSuccessStatusCode);
		}

		/// <summary>Runs the main-thread queue until the task is done and gives its result.</summary>
		T Run<T>(Task<T> task)
		{
			// This cannot fail at Result: if the task faulted or was cancelled, Run already threw.
			Run((Task)task);
			return task.Result;
		}

		void Run(Task task)
		{
			_device.RunUntil(() => task.IsCompleted);
			// GetResult rethrows the task's own exception rather than an AggregateException, so
			// Assert.Throws can expect AttachmentException or TaskCanceledException directly.
			task.GetAwaiter().GetResult();
		}

		/// <summary>
		/// Only the size matters to the tests. An 800×600 picture fitted into a 100×100 preview
		/// gives 100×75.
		/// </summary>
		static byte[] Png(int width, int height)
		{
			using var bitmap = new SKBitmap(width, height);
			using var image = SKImage.FromBitmap(bitmap);
			return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
		}

		/// <summary>
		/// Content is supplied, so inserting also writes the file whose bytes the tests read back
		/// from GetAttachmentFilePath.
		/// </summary>
		MobileAttachment Insert(string name, byte[] content) =>
			Db.InsertAttachment(new MobileAttachment { Asset = _asset, Name = name, FileType = "image/png", FileSize = content.Length, Content = content, CompanyId = _asset.CompanyId });

		[Fact]
		public void SavedContentIsStoredLoadedRenamedAndDeleted()
		{
			byte[] content = Png(40, 30);
			var attachment = Insert("roof.png", content);
			string path = Attachments.GetAttachmentFilePath(attachment, false);
			Assert.Equal(content, File.ReadAllBytes(path));

			var loaded = Assert.Single(Run(Db.GetAttachments(_asset.AssetId, true, true)));
			Assert.Equal(content, loaded.Content);

			loaded.Name = "site.png";
			// With Content null and a new name, re-inserting moves the existing file: the old path
			// disappears and the new path holds the original bytes.
			loaded.Content = null;
			Db.InsertAttachment(loaded);
			Assert.False(File.Exists(path));
			Assert.Equal(content, File.ReadAllBytes(Attachments.GetAttachmentFilePath(loaded, false)));

			Assert.True(Db.DeleteAttachment(loaded));
			// Deleting removes the attachment's whole folder, not just its file.
			Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
		}

		[Fact]
		public void HistoryCleanupShrinksTheCacheOldestFirstAndClearsTheFormPdfs()
		{
			SettingsService.MaxAttachmentsCacheSizeMb = 1;
			// Four 400 KB files make 1600 KB against a 1 MB (1024 KB) limit. Removing scan2 alone
			// leaves 1200 KB, still over, so scan0 goes too, leaving scan3 and scan1 at 800 KB.
			var attachments = Enumerable.Range(0, 4).Select(i => Insert($"scan{i}.bin", new byte[400 * 1024])).ToList();
			// Read longest ago first: scan2, scan0, scan3, scan1.
			int[] age = { 3, 1, 4, 2 };
			for (int i = 0; i < 4; i++)
				File.SetLastAccessTime(Attachments.GetAttachmentFilePath(attachments[i], false), DateTime.Now.AddDays(-age[i]));
			var pdfs = DependencyService.Get<AbstractFormPdfService>();
			string pdf = pdfs.GetPdfFilePath(new Form { FormId = Guid.NewGuid() });
			// A form PDF is written so the test can check the cleanup deletes it as well.
			File.WriteAllText(pdf, "%PDF");

			Assert.True(Run(Db.DeleteHistoricalData(CancellationToken.None)));

			Assert.Equal(new[] { false, true, false, true }, attachments.Select(a => File.Exists(Attachments.GetAttachmentFilePath(a, false))));
			Assert.False(File.Exists(pdf));
		}
	
		[Fact]
		public void DownloadWritesTheFileThatOpenAttachmentOpensAndARefusalIsAnAttachmentException()
		{
			var report = new MobileAttachment { AttachmentId = Guid.NewGuid(), Name = "report.pdf", FileType = "application/pdf" };
			byte[] content = Encoding.ASCII.GetBytes("%PDF-1.4 report");
			// This posts the bytes as the content of an attachment the device knows only by id,
			// name and type.
			Upload($"Attachments/{report.AttachmentId}/Content", new ByteArrayContent(content));

			Run(Attachments.DownloadAttachmentContent(report, CancellationToken.None));
			Assert.Equal(content, File.ReadAllBytes(Attachments.GetAttachmentFilePath(report, false)));
			Assert.True(Attachments.OpenAttachment(report, out string error));
			Assert.Contains($"act=android.intent.action.VIEW dat=content://", _device.Log);
			Assert.Contains($"{report.AttachmentId.ToString().ToLower()}/report.pdf typ=application/pdf", _device.Log);

			var missing = new MobileAttachment { AttachmentId = Guid.NewGuid(), Name = "gone.pdf" };
			// A 404 from the server becomes an AttachmentException carrying the status, and no
			// file is left behind.
			Assert.Contains("404", Assert.Throws<AttachmentException>(() => Run(Attachments.DownloadAttachmentContent(missing, CancellationToken.None))).Message);
			Assert.False(File.Exists(Attachments.GetAttachmentFilePath(missing, false)));
			// An already-cancelled token ends the download with TaskCanceledException.
			Assert.Throws<TaskCanceledException>(() => Run(Attachments.DownloadAttachmentContent(missing, new CancellationToken(true))));
		}

		[Fact]
		public void APreviewIsMadeForAnImageAndNotForAPdf()
		{
			var photo = new MobileAttachment { AttachmentId = Guid.NewGuid(), Name = "photo.png", FileType = "image/png" };
			var report = new MobileAttachment { AttachmentId = Guid.NewGuid(), Name = "report.pdf", FileType = "application/pdf" };
			Upload($"Attachments/{photo.AttachmentId}/Content", new ByteArrayContent(Png(800, 600)));
			Upload($"Attachments/{report.AttachmentId}/Content", new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.4 report")));

			Run(Attachments.LoadAttachmentPreview(photo, 100, 100, CancellationToken.None));
			// 800×600 fitted into a 100×100 box keeps its aspect ratio: scale 1/8 gives 100×75.
			using (var preview = SKBitmap.Decode(Attachments.GetAttachmentPreviewFilePath(photo.AttachmentId.Value, 100, 100)))
				Assert.Equal((100, 75), (preview.Width, preview.Height));

			// A PDF yields no preview: the load throws AttachmentException and writes no preview
			// file.
			Assert.Throws<AttachmentException>(() => Run(Attachments.LoadAttachmentPreview(report, 100, 100, CancellationToken.None)));
			Assert.False(File.Exists(Attachments.GetAttachmentPreviewFilePath(report.AttachmentId.Value, 100, 100)));
		}

		[Fact]
		public void AFormsPdfIsDownloadedAndOpened()
		{
			var form = new Form { FormId = Guid.NewGuid() };
			// The server is created here rather than in Upload, so its seeded form types can be
			// read first; Upload then reuses it.
			_server = new ServerHarness();
			var type = _server.Data.AssetFormTypes[0];
			var formType = _server.Data.FormTypes.Single(t => t.FormTypeId == type.FormType.FormTypeId);
			// A multi-line answer is written a line at a time.
			var remarks = new FormFieldValue { FormTypeField = formType.Fields.Single(f => f.Name == "Remarks"), ValueText = "Seal weeps\nat the flange" };
			// The form is posted as another device's sync, with one multi-line "Remarks" answer.
			Upload("Sync/Forms", new StringContent(JsonConvert.SerializeObject(new MobileForm { FormId = form.FormId, FormType = type.FormType, Asset = type.Asset, EffectiveDate = DateTime.Now, Values = new List<FormFieldValue> { remarks } }), Encoding.UTF8, "application/json"));
			var pdfs = DependencyService.Get<AbstractFormPdfService>();

			Run(pdfs.DownloadPdf(form, CancellationToken.None));
			using (var pdf = PdfDocument.Open(pdfs.GetPdfFilePath(form)))
			{
				Assert.Contains(formType.Name, pdf.GetPage(1).Text);
				// Words are grouped by baseline height to rebuild the page's lines. "at the
				// flange" must then appear as a line of its own, the second line of the remark.
				Assert.Contains("at the flange", pdf.GetPage(1).GetWords().GroupBy(w => w.Letters[0].StartBaseLine.Y).Select(line => string.Join(" ", line.Select(w => w.Text))));
			}
			Assert.True(pdfs.OpenPdf(form, out string error));
			Assert.Contains($"{form.FormId}.pdf typ=application/pdf", _device.Log);

			// The Android head's write replaces a kept file whole, and a cancelled write throws to DownloadPdf and
			// leaves no file, so the next download fetches the PDF again.
			string path = pdfs.GetPdfFilePath(form);
			byte[] kept = File.ReadAllBytes(path);
			// WritePdfAsync is a non-public instance method, reached by reflection; Invoke returns
			// its Task.
			var write = pdfs.GetType().GetMethod("WritePdfAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			void Write(byte[] content, CancellationToken token) =>
				Run((Task)write.Invoke(pdfs, new object[] { new ByteArrayContent(content), form, token }));
			Write(Encoding.ASCII.GetBytes("%PDF-1.4"), CancellationToken.None);
			// The shorter content replaces the longer kept PDF completely, with no tail of old
			// bytes left.
			Assert.Equal("%PDF-1.4", File.ReadAllText(path));
			Assert.Throws<TaskCanceledException>(() => Write(kept, new CancellationToken(true)));
			Assert.False(File.Exists(path));
			// With the file gone after the cancelled write, this download fetches the PDF from the
			// server again.
			Run(pdfs.DownloadPdf(form, CancellationToken.None));
			using (var pdf = PdfDocument.Open(path))
				Assert.Contains(formType.Name, pdf.GetPage(1).Text);
		}
	}
}
