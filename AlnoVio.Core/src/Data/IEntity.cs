/*
 * Every repository entity must expose a settable int Id.
 */
namespace AlnoVio.Core.Data
{
    public interface IEntity
    {
        int Id { get;set; }
    }
}
