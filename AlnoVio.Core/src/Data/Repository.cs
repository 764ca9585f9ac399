/*
 * Generic SQLite repository for one entity table, working through the IDatabase's Connection. The
 * constructor creates the table, reads query the connection directly, and inserts, updates and
 * deletes run inside a lock on DB.LockHandle. GetAll and both entity-returning Get overloads pass
 * rows through InitEntity, which subclasses can override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace AlnoVio.Core.Data
{
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : class, IEntity, new()
    {
        protected IDatabase DB;
        public Repository(IDatabase db)
        {
            DB = db;
            // This runs on every construction; sqlite-net leaves an existing table in place, so
            // the repository can be built more than once.
            DB.Connection.CreateTable<TEntity>();
        }

        public virtual IEnumerable<TEntity> GetAll()
        {
            // The first ToList loads the rows before InitEntity runs, because InitEntity can't be
            // turned into SQL.
            return DB.Connection.Table<TEntity>().ToList().Select(InitEntity).ToList();
        }

        public virtual TEntity Get(int id)
        {
            var entity = DB.Connection.Table<TEntity>().Where(e => e.Id == id).FirstOrDefault();
            return entity == null ? entity : InitEntity(entity);
        }

        public virtual IEnumerable<TEntity> Get(System.Linq.Expressions.Expression<Func<TEntity, bool>> filter)
        {
            // Returns a lazy sequence, so the query and InitEntity run again each time the caller
            // enumerates it.
            return DB.Connection.Table<TEntity>().Where(filter).Select(InitEntity);
        }

        public virtual IEnumerable<TResult> Get<TResult>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResult>> projection)
        {
            // The projection is compiled and applied in memory after the full rows are loaded, so
            // it may call any .NET code.
            return DB.Connection.Table<TEntity>().Where(filter).ToList().Select(projection.Compile()).ToList();
        }

        public int Count()
        {
            return DB.Connection.Table<TEntity>().Count();
        }

        public int Count(Expression<Func<TEntity, bool>> filter)
        {
            return DB.Connection.Table<TEntity>().Count(filter);
        }

        public virtual int Upsert(TEntity entity)
        {
            lock (DB.LockHandle)
            {
                // Id 0 marks a row that was never stored. Insert fills in the autoincrement Id, so
                // a second Upsert of the same object updates it.
                return entity.Id == 0 ? DB.Connection.Insert(entity) : DB.Connection.Update(entity);
            }
        }

        public virtual int UpsertAll(IEnumerable<TEntity> entities, bool runInTransaction = false)
        {
            var affectedRows = 0;
            lock (DB.LockHandle)
            {
                // For example, ids 0, 7, 0 give two inserts and one update. A missing key yields
                // an empty list, so that call is skipped.
                var grouping = entities.ToLookup(e => e.Id == 0);

                var toInsert = grouping[true].ToList();
                if (toInsert.Count > 0)
                    affectedRows += DB.Connection.InsertAll(toInsert, runInTransaction);

                var toUpdate = grouping[false].ToList();
                if (toUpdate.Count > 0)
                    affectedRows += DB.Connection.UpdateAll(toUpdate, runInTransaction);

            }
            return affectedRows;
        }

        public virtual int Delete(int id)
        {
            lock (DB.LockHandle)
            {
                return DB.Connection.Delete<TEntity>(id);
            }
        }

        public virtual int DeleteMultiple(IEnumerable<int> ids)
        {
            lock (DB.LockHandle)
            {
                // Delete takes the same lock again, which Monitor allows on one thread. Ids that
                // match no row add 0 to the sum.
                return ids.Select(Delete).Sum();
            }
        }

        public virtual int DeleteAll()
        {
            lock (DB.LockHandle)
            {
                return DB.Connection.DeleteAll<TEntity>();
            }
        }

        protected virtual TEntity InitEntity(TEntity fromDb)
        {
            return fromDb;
        }
    }
}
