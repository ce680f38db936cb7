/*
 * Platform hook that supplies an SQLite connection and can delete the database.
 */
using SQLite;

namespace Dalrenix.Mobile.Xam.Services
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection();

        void DeleteDatabase();
    }
}
