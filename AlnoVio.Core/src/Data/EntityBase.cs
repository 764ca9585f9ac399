/*
 * Base row type giving every entity an auto-incremented integer primary key.
 */
using SQLite;

namespace AlnoVio.Core.Data
{
    public class EntityBase : IEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
    }
}
