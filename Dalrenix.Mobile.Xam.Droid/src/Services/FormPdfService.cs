/*
 * Android side of AbstractFormPdfService: keeps form PDFs in a Forms folder under the app's
 * external files directory, writes downloaded PDF content there, and opens a stored PDF through a
 * FileProvider content URI in an app that handles application/pdf. OpenPdf and WritePdfAsync both
 * find a form's file through the inherited GetPdfFilePath.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Task = System.Threading.Tasks.Task;

using Android.Content;

using AndroidX.Core.Content;

using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(FormPdfService))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    public class FormPdfService : AbstractFormPdfService
    {
        public override bool OpenPdf(Form form, out string errorMessage)
        {
            Android.Content.Context context = Android.App.Application.Context;
            var file = new Java.IO.File(this.GetPdfFilePath(form));

            // calls a new activity/prompt to open the file
            var uri = FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, "application/pdf");
            // GrantReadUriPermission lets the receiving app read the content URI; NewTask is
            // needed because an application context, not an activity, starts it.
            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewDocument | ActivityFlags.NewTask);

            try
            {
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                // ActivityNotFoundException means no installed app handles application/pdf; any
                // other failure gets the generic message.
                errorMessage = ex is ActivityNotFoundException ? "Your device does not have any apps installed that can open a PDF." : "An unknown error occurred.";
                return false;
            }

            errorMessage = null;
            return true;
        }

        protected override string GetFormPdfsDir()
        {
            // If GetExternalFilesDir returns null, the ?. passes null on and Path.Combine throws
            // ArgumentNullException.
            string dir = System.IO.Path.Combine(Android.App.Application.Context.GetExternalFilesDir(null)?.AbsolutePath, "Forms");

            // create the directory if it doesn't exist
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);

            return dir;
        }

        /// <summary>
        /// A failure or cancel reaches DownloadPdf and leaves no part-written file behind.
        /// </summary>
        protected override async Task WritePdfAsync(HttpContent pdf, Form form, CancellationToken cancelToken)
        {
            string pdfPath = this.GetPdfFilePath(form);

            // writes the pdf content to the file system
            using (FileStream fileStream = new FileStream(pdfPath, FileMode.Create))
            {
                using (var pdfStream = await pdf.ReadAsStreamAsync())
                {
                    try
                    {
                        // Copies in 4096-byte chunks; cancelling the token ends the copy with an
                        // OperationCanceledException, which reaches the catch below.
                        await pdfStream.CopyToAsync(fileStream, 4096, cancelToken);
                    }
                    catch
                    {
                        File.Delete(pdfPath);
                        throw;
                    }
                }
            }
        }
    }
}
