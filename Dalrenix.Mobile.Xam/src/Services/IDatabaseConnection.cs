/*
 * Disposable wrapper that exposes an SQLite-net connection and can be closed explicitly.
 */
using SQLite;
using System;
using Dalrenix.Mobile.Xam.Services;

namespace Dalrenix.Mobile.Xam.Services
{
    public interface IDatabaseConnection : IDisposable
    {
        SQLiteConnection SqlConnection { get; }

        void Close();
    }
}
