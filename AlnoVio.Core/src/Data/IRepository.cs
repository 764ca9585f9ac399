/*
 * Declares generic data access for any IEntity type with reads by id, filter or filter plus
 * projection, counts, upserts and deletes. Writes return an int.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace AlnoVio.Core.Data
{
    public interface IRepository<TEntity> where TEntity : class, IEntity, new()
    {
        IEnumerable<TEntity> GetAll();
        TEntity Get(int id);        
        /// <summary>
        /// Filters and projections are expression trees, not compiled delegates.
        /// </summary>
        IEnumerable<TEntity> Get(Expression<Func<TEntity, bool>> filter);
        IEnumerable<TResult> Get<TResult>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResult>> projection);
        int Count();
        int Count(Expression<Func<TEntity, bool>> filter);
        /// <summary>
        /// Perform an Insert or Update for Entity.
        /// Insert is performed if Entity.Id is 0, Update otherwise.
        /// </summary>
        int Upsert(TEntity entity); 
        /// <summary>
        /// Callers must state explicitly whether the batch runs inside a transaction.
        /// </summary>
        int UpsertAll(IEnumerable<TEntity> entities, bool runInTransaction);
        int Delete(int id);
        int DeleteAll();        
        /// <summary>
        /// Deletes by a set of ids, alongside single-id and whole-table deletes.
        /// </summary>
        int DeleteMultiple(IEnumerable<int> ids);
    }
}
