/*
 * Joins paths and extracts file names, behind a replaceable interface.
 */
namespace Dalrenix.Mobile.Xam.Services
{
    public interface IPathAdapter
    {
        string Combine(string path1, string path2);

        string GetFileName(string path);
    }
}
