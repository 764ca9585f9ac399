/*
 * Background jobs: a full sync, run now or at an optional time of day, a customer info sync,
 * battery logging, and a stoppable FCM registration job, each timed job set in minute intervals.
 */
using System;

namespace AlnoVio.Core.Services
{
    public interface IBackgroundService
    {
        void ScheduleFullSync(
            TimeSpan? timeOfDay = null);

        void FullSync();

        void CustomerInfoSync();

        void StartLoggingBattery(int minuteIntervals = 15);

        void StartFCMRegistrationJob(int minuteIntervals = 60);

        void StopFCMRegistrationJob();
    }
}
