/*
 * File operations behind an interface: existence and size checks, timestamps, whole-file byte
 * reads, writes and appends, and deletion, so another implementation can replace direct file
 * access.
 */
using System;

namespace Dalrenix.Mobile.Xam.Services
{
    public interface IFileAdapter
    {
        bool Exists(string path);

        long GetFileSizeBytes(string path);

        DateTime GetCreationTime(string path);

        DateTime GetLastAccessTime(string path);

        void WriteAllBytes(string path, byte[] bytes);

        void AppendAllBytes(string path, byte[] bytes);

        byte[] ReadAllBytes(string path);

        void Delete(string path);
    }
}
