using System;
using AlnoVio.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Detects clock changes by comparing the elapsed boot time and the elapsed epoch time since
    /// the stored pair. The 60000-per-minute threshold treats both as milliseconds.
    /// </summary>
    public class SystemTimeService : ISystemTimeService
    {
        #region Change check + store & prefs management
        /// <summary>
        /// Not overridden, both read 0, so subclasses must supply them in the same unit.
        /// </summary>
        protected virtual long TimeSinceBoot { get; }
        protected virtual long TimeSinceEpoch { get; }
        private long StoredTimeSinceBoot
        {
            get
            {
                // -1 means nothing has been stored. Reset(true) stores 0, which Status reports as
                // Changed, not NoStore.
                return Preferences.Get(SettingsKeys.TimeSinceBootStorageKey, -1L, SettingsKeys.TimeServiceAlias);
            }
        }
        private long StoredTimeSinceEpoch
        {
            get
            {
                return Preferences.Get(SettingsKeys.TimeSinceEpochStorageKey, -1L, SettingsKeys.TimeServiceAlias);
            }
        }

        public SystemTimeStatus Status
        {
            get
            {
                try
                {
                    // NoStore is decided first. HasSystemTimeChanged may itself call Reset and
                    // rewrite the stored pair.
                    return (
                        (StoredTimeSinceBoot == -1 || StoredTimeSinceEpoch == -1) ? SystemTimeStatus.NoStore :
                        (HasSystemTimeChanged() || StoredTimeSinceBoot <= 0 || StoredTimeSinceEpoch <= 0) ?
                            SystemTimeStatus.Changed :
                            SystemTimeStatus.Unchanged
                    );
                }
                catch (Exception ex)
                {
                    Logger.Error("[SystemTimeService] Error checking status: " + ex.Message);
                    return SystemTimeStatus.Unknown;
                }
            }
        }
        public bool IsSystemTimeValid
        {
            get
            {
                try
                {
                    return Status == SystemTimeStatus.Unchanged;
                }
                catch (Exception)
                {
                    // Falls back to valid if the status check throws.
                    return true; // prefer valid over over-cautionary
                }
            }
        }

        public void Reset(bool invalidate = false)
        {
            Logger.Info($"[SystemTimeService] Stale TimeSinceBoot: {TimeSinceBoot} Stale TimeSinceEpoch: {TimeSinceEpoch}");
            // Invalidating stores 0 in both, so the next Status is Changed until a normal Reset.
            long timeSinceBootToUse = invalidate ? 0 : TimeSinceBoot;
            long timeSinceEpochToUse = invalidate ? 0 : TimeSinceEpoch;
            Preferences.Set(SettingsKeys.TimeSinceBootStorageKey, timeSinceBootToUse, SettingsKeys.TimeServiceAlias);
            Preferences.Set(SettingsKeys.TimeSinceEpochStorageKey, timeSinceEpochToUse, SettingsKeys.TimeServiceAlias);
            if (invalidate)
            {
                Logger.Info($"[SystemTimeService] Reset: 0L");
            }
            else
            {
                Logger.Info($"[SystemTimeService] Reset TimeSinceBoot: {TimeSinceBoot} Reset TimeSinceEpoch: {TimeSinceEpoch}");
            }
        }

        public void LogTimeDelta()
        {
            // ticks increase in value as time moves forward
            long bootDiff = TimeSinceBoot - StoredTimeSinceBoot;
            long epochDiff = TimeSinceEpoch - StoredTimeSinceEpoch;
            long deltaBetween = Math.Abs(bootDiff - epochDiff);
            Logger.Warn(
                $"[SystemTimeService] \nTimeSinceBoot: {TimeSinceBoot} TimeSinceEpoch: {TimeSinceEpoch}" +
                $"\nStoredTimeSinceBoot: {StoredTimeSinceBoot} StoredTimeSinceEpoch: {StoredTimeSinceEpoch}");
            Logger.Warn(
                $"[SystemTimeService] |bootDiff({bootDiff})-epochDiff({epochDiff})| => Delta: {deltaBetween}");
        }

        /// <summary>
        /// The threshold is 5 min, so 300000 ms. For example, bootDiff 600000 and epochDiff 100000
        /// give a delta of 500000 and count as changed.
        /// </summary>
        private bool HasSystemTimeChanged(long thresholdMinutes = 5)
        {
            // Coarsely detect if the user has turned back the clock - check first in case boot is stale - stay in sync with server even with a bad boot time
            if (TimeSinceEpoch < StoredTimeSinceEpoch)
            {
                return true;
            }

            // ticks increase in value as time moves forward
            var bootDiff = TimeSinceBoot - StoredTimeSinceBoot;
            var epochDiff = TimeSinceEpoch - StoredTimeSinceEpoch;
            var deltaBetween = Math.Abs(bootDiff - epochDiff);
            /*
             * epochDiff < thresholdMinutes * 40000L doubles epochDiff becasue afraid of epoch 
             * update delays... I think that this currently becomes moot if bootdiff is negative 
             * because the logic returns early if the epoch is less than the stored epoch...   
            */
            var staleBootScenario = epochDiff < thresholdMinutes * 40000L && bootDiff < 0 && Device.RuntimePlatform == Device.iOS;
            if (staleBootScenario)
            {
                Logger.Warn($"Boottime is stale, Epoch current: {staleBootScenario} - Resetting Stored times...");
                Reset(false);
            }

            // Check if the difference in ticks is more than $threshold minutes
            return deltaBetween > thresholdMinutes * 60000 && !staleBootScenario; //more than 5 minutes off
        }
        #endregion

        #region Diagnostics

        private void Log(string message)
        {
            Logger.Info("[SystemTimeService] " + message);
        }
        #endregion
    }
}
