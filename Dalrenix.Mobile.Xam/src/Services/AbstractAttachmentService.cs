// Keeps attachment content and previews as files on the device and fetches them from the server;
// the platform decides where the files live and how one is opened.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

using Dalrenix.Contract.Xam;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Utilities;

using Plugin.Media.Abstractions;

using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services
{
    public abstract class AbstractAttachmentService
    {
        private static readonly IFileAdapter _file = DependencyService.Get<IFileAdapter>();

        protected abstract void DeleteAttachment(Guid attachmentId);

        public abstract string GetAttachmentFilePath(Attachment attachment, bool createDir = true);

        public abstract string GetMimeType(MediaFile file);

        public abstract bool OpenAttachment(Attachment attachment, out string errorMessage);

        protected abstract List<Guid> GetAttachmentsInCache();

        protected abstract string GetAttachmentsDir();

        /// <summary>
        /// Called when a cached attachment's record changes without new content. The files are
        /// kept by id, so nothing moves here; a platform that names files after the attachment
        /// renames them.
        /// </summary>
        public virtual void UpdateCachedAttachment(MobileAttachment oldAttachment, MobileAttachment newAttachment)
        {
        }

        public void SaveAttachmentContent(Attachment attachment)
        {
            _file.WriteAllBytes(GetAttachmentFilePath(attachment), attachment.Content);
        }

        /// <summary>
        /// Reads the cached file into Content; an attachment with no cached file, or with no file at
        /// all (an attachment field left empty), is left as it is.
        /// </summary>
        public async Task LoadAttachmentContent(Attachment attachment, CancellationToken cancelToken)
        {
            if (attachment.Name == null) return;
            string filePath = GetAttachmentFilePath(attachment, false);
            if (_file.Exists(filePath))
                attachment.Content = await Task.Run(() => _file.ReadAllBytes(filePath), cancelToken);
        }

        /// <summary>
        /// Removes every file kept for the attachment, its previews included.
        /// </summary>
        public void DeleteAttachmentContent(Attachment attachment)
        {
            DeleteAttachment(attachment.AttachmentId.Value);
        }

        /// <summary>
        /// Fetches the content from the server into the cache unless it is cached already.
        /// Throws AttachmentException when there is no file (a field left empty) or the server
        /// cannot give it, TaskCanceledException when cancelled.
        /// </summary>
        public async Task DownloadAttachmentContent(Attachment attachment, CancellationToken cancelToken)
        {
            if (attachment.Name == null) throw new AttachmentException("This field has no file.");
            string filePath = GetAttachmentFilePath(attachment);
            if (_file.Exists(filePath)) return;

            byte[] content = await GetFromServer($"{GetServerPath(attachment)}/Content", cancelToken);
            _file.WriteAllBytes(filePath, content);
        }

        /// <summary>
        /// Fetches the server's preview of the attachment and keeps it scaled to the given bounds
        /// at GetAttachmentPreviewFilePath.
        /// </summary>
        public async Task LoadAttachmentPreview(Attachment attachment, int maxWidth, int maxHeight, CancellationToken cancelToken)
        {
            byte[] preview = await GetFromServer($"{GetServerPath(attachment)}/Preview", cancelToken);
            CreateAttachmentPreview(attachment.AttachmentId.Value, preview, maxWidth, maxHeight);
        }

        /// <summary>
        /// The preview is kept beside the attachment's content, named by its bounds only, so it can
        /// be found before the attachment's name is known.
        /// </summary>
        public string GetAttachmentPreviewFilePath(Guid attachmentId, int maxWidth, int maxHeight)
        {
            return GetAttachmentFilePath(new Attachment { AttachmentId = attachmentId, Name = $"preview_{maxWidth}x{maxHeight}" });
        }

        public void CreateAttachmentPreview(Guid attachmentId, byte[] content, int maxWidth, int maxHeight)
        {
            _file.WriteAllBytes(GetAttachmentPreviewFilePath(attachmentId, maxWidth, maxHeight), CreateAttachmentPreview(content, maxWidth, maxHeight));
        }

        public byte[] CreateAttachmentPreview(byte[] content, int maxWidth, int maxHeight)
        {
            return DependencyService.Get<IImageService>().ScaleImage(content, maxWidth, maxHeight);
        }

        /// <summary>
        /// Removes the least recently used cached attachments of the list until the content files
        /// of those left fit within maxCacheSizeMb. Attachments not in the list are not touched.
        /// </summary>
        public Task ShrinkCache(int maxCacheSizeMb, List<Attachment> attachments, CancellationToken cancelToken)
        {
            return Task.Run(() =>
            {
                List<Guid> cachedIds = GetAttachmentsInCache();
                var cached = attachments
                    .Where(attachment => attachment.AttachmentId != null && cachedIds.Contains(attachment.AttachmentId.Value))
                    .Select(attachment => new { Id = attachment.AttachmentId.Value, Path = GetAttachmentFilePath(attachment, false) })
                    .Where(file => _file.Exists(file.Path))
                    .OrderBy(file => _file.GetLastAccessTime(file.Path))
                    .ToList();
                long cacheSize = cached.Sum(file => _file.GetFileSizeBytes(file.Path));

                foreach (var file in cached)
                {
                    if (cacheSize <= maxCacheSizeMb * 1024L * 1024L) break;
                    cancelToken.ThrowIfCancellationRequested();
                    cacheSize -= _file.GetFileSizeBytes(file.Path);
                    DeleteAttachment(file.Id);
                }
            }, cancelToken);
        }

        /// <summary>
        /// Task attachments have their own route on the server; asset attachments and form field
        /// files are both served as attachments.
        /// </summary>
        private static string GetServerPath(Attachment attachment)
        {
            return $"{(attachment is TaskAttachmentAdapter ? "TaskAttachments" : "Attachments")}/{attachment.AttachmentId.Value}";
        }

        /// <summary>
        /// GET mobile/{path} from the server with the signed-in user's credentials.
        /// </summary>
        internal static async Task<byte[]> GetFromServer(string path, CancellationToken cancelToken)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{UserService.Instance.UserName}:{UserService.Instance.Password}")));

                    using (HttpResponseMessage response = await client.GetAsync(new Uri($"{SettingsService.ServiceUrl}mobile/{path}"), cancelToken))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new AttachmentException($"The server could not provide the file ({(int)response.StatusCode} {response.ReasonPhrase}).");

                        return await response.Content.ReadAsByteArrayAsync();
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                throw new AttachmentException("The server could not be reached.", ex);
            }
        }
    }
}
