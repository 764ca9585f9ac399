/*
 * Starts periodic battery logging at a minute interval, 15 by default, and stops it.
 */
namespace AlnoVio.Logging
{
    public interface IBatteryLogger
    {
        void Start(int minutes = 15);
        void Stop();
    }
}
