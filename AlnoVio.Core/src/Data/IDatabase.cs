/*
 * Declares a disposable SQLite-backed database exposing its connection, a lock object and
 * transaction helpers for synchronous and async work.
 */
using SQLite;
using System;
using System.Threading.Tasks;

namespace AlnoVio.Core.Data
{
    public interface IDatabase : IDisposable
    {
        object LockHandle { get; }
        SQLiteConnection Connection { get; }

        void RunInTransaction(Action work);
        Task RunInTransaction(Func<Task> work);
    }
}
