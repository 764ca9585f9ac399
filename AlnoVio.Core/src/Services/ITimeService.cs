/*
 * A time contract with a NetworkTime value, start, stop and refresh, plus printing of battery life
 * and the time delta.
 */
using System;

namespace AlnoVio.Core.Services
{
    public interface ITimeService
    {
        DateTime NetworkTime { get; }

        void PrintBatteryLife();

        void PrintTimeDelta();

        void Start();

        void Stop();

        void Refresh();
    }
}
