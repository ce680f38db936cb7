/*
 * Wraps System.IO.Path combining and file-name extraction behind IPathAdapter for the
 * DependencyService.
 */
using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

[assembly: Xamarin.Forms.Dependency(typeof(PathAdapter))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    public class PathAdapter : IPathAdapter
    {
        public string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
        public string GetFileName(string path) => System.IO.Path.GetFileName(path);
    }
}
