/*
 * Exposes System.IO.Directory through IDirectoryAdapter and registers it with the
 * DependencyService so shared code can work with Android directories.
 */
using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(DirectoryAdapter))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    public class DirectoryAdapter : IDirectoryAdapter
    {
        public bool Exists(string path) => System.IO.Directory.Exists(path);
        public void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);
        public string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);
        /// <summary>
        /// Empty means no files and no subdirectories at the top level; this takes two separate
        /// directory reads.
        /// </summary>
        public bool IsEmpty(string path) => GetFiles(path).Length == 0 && GetDirectories(path).Length == 0;
        public void Delete(string path, bool recursive=false) => System.IO.Directory.Delete(path, recursive);
    }
}
