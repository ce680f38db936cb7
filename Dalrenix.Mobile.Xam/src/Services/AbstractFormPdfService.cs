// Keeps the server's PDF of a form as a file on the device until the next sync clears them;
// the platform decides where they live, writes them and opens one.
using System.Net.Http;
using System.Threading;
using Task = System.Threading.Tasks.Task;

using Dalrenix.Contract.Xam;

using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.Services
{
    public abstract class AbstractFormPdfService
    {
        private static readonly IFileAdapter _file = DependencyService.Get<IFileAdapter>();
        private static readonly IDirectoryAdapter _directory = DependencyService.Get<IDirectoryAdapter>();
        private static readonly IPathAdapter _path = DependencyService.Get<IPathAdapter>();

        public abstract bool OpenPdf(Form form, out string errorMessage);

        protected abstract string GetFormPdfsDir();

        protected abstract Task WritePdfAsync(HttpContent pdf, Form form, CancellationToken cancelToken);

        public string GetPdfFilePath(Form form)
        {
            return _path.Combine(GetFormPdfsDir(), $"{form.FormId.Value}.pdf");
        }

        /// <summary>
        /// Fetches the form's PDF from the server unless it is kept already, and hands it to
        /// WritePdfAsync. Throws AttachmentException when the server cannot give it,
        /// TaskCanceledException when cancelled.
        /// </summary>
        public async Task DownloadPdf(Form form, CancellationToken cancelToken)
        {
            string pdfPath = GetPdfFilePath(form);
            if (_file.Exists(pdfPath)) return;

            byte[] pdf = await AbstractAttachmentService.GetFromServer($"Forms/{form.FormId.Value}/Pdf", cancelToken);
            await WritePdfAsync(new ByteArrayContent(pdf), form, cancelToken);
        }

        public void ClearFormsCache()
        {
            foreach (string filePath in _directory.GetFiles(GetFormPdfsDir()))
                _file.Delete(filePath);
        }
    }
}
