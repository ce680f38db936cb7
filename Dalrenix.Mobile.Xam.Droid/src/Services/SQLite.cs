/*
 * Gives shared code a SQLite connection to a per-user database file and a way to delete that file,
 * registered with the DependencyService.
 */
using System;
using System.IO;

using Dalrenix.Mobile.Xam.Droid.Services;
using Dalrenix.Mobile.Xam.Services;

using SQLite;

[assembly: Xamarin.Forms.Dependency(typeof(Dalrenix.Mobile.Xam.Droid.Services.SQLite))]
namespace Dalrenix.Mobile.Xam.Droid.Services
{
    public class SQLite : ISQLite
    {
        public SQLite() { }

        public SQLiteConnection GetConnection()
        {
            // True asks sqlite-net to store DateTime values as ticks; each call opens a new
            // connection.
            return new SQLiteConnection(GetDatabaseFilePath(), true);
        }

        public void DeleteDatabase()
        {
            System.IO.File.Delete(this.GetDatabaseFilePath());
        }

        private string GetDatabaseFilePath()
        {
            string userId = Xam.Services.UserService.Instance.UserId.ToString();
            // The user ID names the file, so each user gets a separate database in the Personal
            // folder.
            var fileName = $"DalrenixDatabase-{userId}.db3";
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), fileName);
        }
    }
}
