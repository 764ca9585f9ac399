/*
 * Pairs a settable locale with its string value.
 */
namespace AlnoVio.Core.Models
{
    public interface ILocalString
    {
        string Locale { get; set; }
        string Value { get; set; }
    }
}
