// Tests of the attachment and form-PDF services: 002's bases with 003's AttachmentService and
// FormPdfService on the stand-in device, joined to the database and the stand-in server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Models;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Tests.Harness;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Dalrenix.Tests
{
	public class AttachmentTests : IDisposable
	{
		readonly AppHarness _device = AppHarness.StartDevice();
		readonly MobileAsset _asset;

		static AbstractAttachmentService Attachments => DependencyService.Get<AbstractAttachmentService>();
		static DatabaseService Db => DatabaseService.Instance;

		public AttachmentTests()
		{
			DeviceState.NetworkAccess = NetworkAccess.None;
			CredentialService.WriteCredentials(new MobileCredentials { UserName = "admin", Password = "admin123", UserId = Guid.NewGuid(), CompanyId = Guid.NewGuid() }).Wait();
			Assert.True(UserService.Instance.ValidateUser("admin", "admin123", true).Result.Success);
			DeviceState.NetworkAccess = NetworkAccess.Internet;
			DatabaseService.ReinitializeDatabase();
			var group = Db.InsertAssetGroup(new MobileAssetGroup { AssetGroupId = Guid.NewGuid(), Name = "Plant", CompanyId = UserService.Instance.CompanyId.Value });
			_asset = Db.InsertAsset(new MobileAsset { AssetId = Guid.NewGuid(), AssetGroup = group, AssetType = new AssetType { AssetTypeId = Guid.NewGuid() }, Name = "P1", CompanyId = group.CompanyId });
		}

		public void Dispose() => _device.Dispose();

		T Run<T>(Task<T> task)
		{
			_device.RunUntil(() => task.IsCompleted);
			return task.GetAwaiter().GetResult();
		}

		void Run(Task task) => Run(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

		static byte[] Png(int width, int height)
		{
			using var bitmap = new SKBitmap(width, height);
			using var image = SKImage.FromBitmap(bitmap);
			return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
		}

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
			loaded.Content = null;
			Db.InsertAttachment(loaded);
			Assert.False(File.Exists(path));
			Assert.Equal(content, File.ReadAllBytes(Attachments.GetAttachmentFilePath(loaded, false)));

			Assert.True(Db.DeleteAttachment(loaded));
			Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
		}

		[Fact]
		public void HistoryCleanupShrinksTheCacheOldestFirstAndClearsTheFormPdfs()
		{
			SettingsService.MaxAttachmentsCacheSizeMb = 1;
			var attachments = Enumerable.Range(0, 4).Select(i => Insert($"scan{i}.bin", new byte[400 * 1024])).ToList();
			// Read longest ago first: scan2, scan0, scan3, scan1.
			int[] age = { 3, 1, 4, 2 };
			for (int i = 0; i < 4; i++)
				File.SetLastAccessTime(Attachments.GetAttachmentFilePath(attachments[i], false), DateTime.Now.AddDays(-age[i]));
			var pdfs = DependencyService.Get<AbstractFormPdfService>();
			string pdf = pdfs.GetPdfFilePath(new Form { FormId = Guid.NewGuid() });
			File.WriteAllText(pdf, "%PDF");

			Assert.True(Run(Db.DeleteHistoricalData(CancellationToken.None)));

			Assert.Equal(new[] { false, true, false, true }, attachments.Select(a => File.Exists(Attachments.GetAttachmentFilePath(a, false))));
			Assert.False(File.Exists(pdf));
		}
	}
}
