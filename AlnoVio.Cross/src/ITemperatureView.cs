/*
 * Display side of temperature input, which can show a tick or reset.
 */
namespace AlnoVio.Cross
{
    using AlnoVio.Core.Models;

    public interface ITemperatureView
    {
        void ShowTick(Temperature temperature, bool closing = false);

        void Reset();
    }
}
