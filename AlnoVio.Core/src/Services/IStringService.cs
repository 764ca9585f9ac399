/*
 * A single-method contract that maps a resource name to its string.
 */
namespace AlnoVio.Core.Services
{
    public interface IStringService
    {
        string GetString(string resourceName);
    }
}
