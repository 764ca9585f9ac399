/*
 * Holds two SQLite connections, one to the main database file and one to a logs file, both in the
 * platform's local storage folder. Each is opened on its first access, creating the file if it is
 * missing, and is then reused. FullMutex mode makes SQLite serialize use of the connection across
 * threads.
 */
using System.IO;
using PCLStorage;
using SQLite;

namespace AlnoVio.Core.Data
{
    public static class DatabaseConnections
    {
        static readonly string _path = Path.Combine(FileSystem.Current.LocalStorage.Path, "AlnoVio.db3");
        static readonly string _logsPath = Path.Combine(FileSystem.Current.LocalStorage.Path, "Logs.db3");

        private static SQLiteConnection _connection;
        public static SQLiteConnection Connection => _connection ??
            (_connection = new SQLiteConnection(_path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex));

        private static SQLiteConnection _logsConnection;
        public static SQLiteConnection LogsConnection => _logsConnection ??
            (_logsConnection = new SQLiteConnection(_logsPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex));
    }
}
