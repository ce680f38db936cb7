using System;
using System.Collections.Generic;

using Android.Content;
using Android.Webkit;

using AndroidX.Core.Content;

using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

using Plugin.Media.Abstractions;

[assembly: Xamarin.Forms.Dependency(typeof(AttachmentService))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    /// <summary>
    /// Stores each attachment in its own directory, named by the lowercase attachment id, under a
    /// per-user folder in the app's external files directory.
    /// </summary>
    public class AttachmentService : AbstractAttachmentService
    {
        protected override void DeleteAttachment(Guid attachmentId)
        {
            // Removing the whole directory deletes every file stored for the attachment; a missing
            // directory is ignored.
            string attachmentDir = GetAttachmentDir(attachmentId);

            if (System.IO.Directory.Exists(attachmentDir))
                System.IO.Directory.Delete(attachmentDir, true);
        }

        public override void UpdateCachedAttachment(MobileAttachment oldAttachment, MobileAttachment newAttachment)
        {
            // The base runs first; files on disk are then renamed only when the attachment name
            // changed.
            base.UpdateCachedAttachment(oldAttachment, newAttachment);

            if (oldAttachment.Name.Equals(newAttachment.Name)) return;

            string attachmentDir = GetAttachmentDir(newAttachment.AttachmentId.Value);

            if (!System.IO.Directory.Exists(attachmentDir)) return;

            string[] filePaths = System.IO.Directory.GetFiles(attachmentDir);

            foreach (string filePath in filePaths)
            {
                string oldFileName = System.IO.Path.GetFileName(filePath);
                // Every occurrence of the old name is replaced and matching is case-sensitive. For
                // example, with old "roof" and new "site", "roof.jpg" becomes "site.jpg" and
                // "roof_roof.png" becomes "site_site.png".
                string newFileName = oldFileName.Replace(oldAttachment.Name, newAttachment.Name);

                // Files whose names do not contain the old name are left untouched.
                if (oldFileName.Equals(newFileName)) continue;

                string newFilePath = System.IO.Path.Combine(attachmentDir, newFileName);
                System.IO.File.Move(filePath, newFilePath);
            }
        }

        /// <summary>
        /// Returns a file path to be used when storing or displaying an attachment.
        /// </summary>
        /// <param name="attachment">The user attachment for which a file path is to be built.</param>
        /// <param name="createDir">Determines if the method should create the directory if it doesn't already exist.</param>
        /// <returns>A file path to be used when storing or displaying an attachment.</returns>
        public override string GetAttachmentFilePath(Dalrenix.Contract.Xam.Attachment attachment, bool createDir = true)
        {
            // AttachmentId must have a value; reading Value on a null id throws
            // InvalidOperationException.
            string attachmentDir = GetAttachmentDir(attachment.AttachmentId.Value);

            // create the directory where the file will be stored
            if (createDir && !System.IO.Directory.Exists(attachmentDir))
                System.IO.Directory.CreateDirectory(attachmentDir);

            // The stored file name is exactly the attachment name.
            return System.IO.Path.Combine(attachmentDir, attachment.Name);
        }

        /// <summary>
        /// Gets the mimetype based on the file extension.
        /// </summary>
        /// <param name="file">The file a mimetype is needing for.</param>
        /// <returns>The mimetype for the file based on the extension.</returns>
        public override string GetMimeType(MediaFile file)
        {
            string extension = "";
            int extensionIndex = file.Path.LastIndexOf('.');
            // No dot, or a dot only at index 0, gives an empty extension. Otherwise "/x/photo.JPG"
            // gives "jpg" after lowering.
            if (extensionIndex > 0) extension = file.Path.Substring(extensionIndex + 1);
            return MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension?.ToLower());
        }

        /// <summary>
        /// Opens an attachment.
        /// </summary>
        /// <param name="attachment">The attachment to be opened.</param>
        /// <param name="errorMessage">Error message is returned when file fails to open.  Otherwise, null.</param>
        /// <returns>Returns true if no exception.</returns>
        public override bool OpenAttachment(Dalrenix.Contract.Xam.Attachment attachment, out string errorMessage)
        {
            Android.Content.Context context = Android.App.Application.Context;
            var file = new Java.IO.File(this.GetAttachmentFilePath(attachment));

            // calls a new activity/prompt to open the file
            var uri = FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, attachment.FileType);
            // GrantReadUriPermission lets the viewer read the content URI. NewTask is needed
            // because an application context, not an activity, starts it.
            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewDocument | ActivityFlags.NewTask);

            try
            {
                context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                // ActivityNotFoundException means no installed app handles this MIME type; every
                // other failure gets a generic message.
                errorMessage = ex is ActivityNotFoundException ? "Your device does not have any apps installed that can open this type of file." : "An unknown error occurred.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Gets a list of devices attachment ids that are cached on the device.
        /// </summary>
        /// <returns>A list of UserAttachmentIds representing all cached attachments.</returns>
        protected override List<Guid> GetAttachmentsInCache()
        {
            List<Guid> cachedAttachmentIds = new List<Guid>();

            string[] dirs = System.IO.Directory.GetDirectories(GetAttachmentsDir());

            foreach (string dir in dirs)
            {
                Guid attachmentId;
                // Only directories whose names parse as a GUID count as cached attachments;
                // anything else in the user folder is skipped.
                bool isValidId = Guid.TryParse(System.IO.Path.GetFileName(dir), out attachmentId);

                if (isValidId) cachedAttachmentIds.Add(attachmentId);
            }

            return cachedAttachmentIds;
        }

        /// <summary>
        /// Also creates the per-user folder on first use, so callers can always list it.
        /// </summary>
        protected override string GetAttachmentsDir()
        {
            // construct the attachment user directory
            string attachmentsDir = System.IO.Path.Combine(Android.App.Application.Context.GetExternalFilesDir(null)?.AbsolutePath, Xam.Services.UserService.Instance.UserId.ToString());
            if (!System.IO.Directory.Exists(attachmentsDir)) // create the user directory if it doesn't exist
                System.IO.Directory.CreateDirectory(attachmentsDir);

            return attachmentsDir;
        }

        private string GetAttachmentDir(Guid attachmentId)
        {
            return System.IO.Path.Combine(GetAttachmentsDir(), attachmentId.ToString().ToLower());
        }
    }
}
