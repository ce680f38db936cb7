/*
 * Implements IFileAdapter over System.IO.File and FileInfo and registers it with the
 * DependencyService, giving shared code existence checks, size, timestamps, whole-file reads and
 * writes, appends and deletion.
 */
using System;
using System.Linq;

using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(FileAdapter))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    class FileAdapter : IFileAdapter
    {
        public bool Exists(string path) => System.IO.File.Exists(path);
        public long GetFileSizeBytes(string path) => new System.IO.FileInfo(path).Length;

        public DateTime GetCreationTime(string path) => System.IO.File.GetCreationTime(path);
        public DateTime GetLastAccessTime(string path) => System.IO.File.GetLastAccessTime(path);

        public void WriteAllBytes(string path, byte[] bytes) => System.IO.File.WriteAllBytes(path, bytes);
        public void AppendAllBytes(string path, byte[] bytes)
        {
            // FileMode.Append creates a missing file and starts at its end, so bytes always follow
            // existing content; disposing the stream closes it.
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Append))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        public byte[] ReadAllBytes(string path) => System.IO.File.ReadAllBytes(path);
        public void Delete(string path) => System.IO.File.Delete(path);
    }
}
