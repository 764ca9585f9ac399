/*
 * Supplies the Minimum and Maximum temperature bounds and receives the temperature value passed to
 * Commit.
 */
namespace AlnoVio.Cross
{
    using AlnoVio.Core.Models;
    using AlnoVio.Cross.Controls;

    public interface ITemperatureViewDelegate
    {
        Temperature Minimum { get; }
        Temperature Maximum { get; }

        void Commit(Temperature temperature);
    }
}
