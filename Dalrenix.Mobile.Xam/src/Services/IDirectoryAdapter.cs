/*
 * Directory operations behind an interface so another implementation can be swapped in; Delete
 * recurses only when asked.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    public interface IDirectoryAdapter
    {
        bool Exists(string path);

        void CreateDirectory(string path);

        string[] GetFiles(string path);

        string[] GetDirectories(string path);

        bool IsEmpty(string path);

        void Delete(string path, bool recursive = false);
    }
}
