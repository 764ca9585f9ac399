/*
 * Keeps a single locally stored copy of the customer configuration in line with the server and
 * hands it to the rest of the app. RefreshCustomerInfo downloads when forced, when the stored
 * record has a zero time zone offset, or when the API reports that the stored hash is stale.
 * GetNewCustomerInfo fetches the data, and SaveCustomerInfo then replaces the database rows and
 * writes many settings values; holiday rows are replaced after that. GetCustomerInfo rebuilds the
 * record from two tables. IsSystemTimeZoneValid checks the device time zone against the stored one
 * and writes reset marker values when the stored zone is missing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services.Responses;
using AlnoVio.Logging;
using NodaTime;

namespace AlnoVio.Core.Services
{
    public class CustomerInfoService : ICustomerInfoService
    {
        private readonly IRensaZaDatabase _db;
        private readonly IApiDataService _apiDataService;
        private readonly ISettingsService _settingsService;
        private readonly ITimeService _timeService;

        public CustomerInfoService(IRensaZaDatabase db, IApiDataService apiDataService, ISettingsService settingsService, ITimeService timeService)
        {
            _db = db;
            _apiDataService = apiDataService;
            _settingsService = settingsService;
            _timeService = timeService;
        }

        /// <summary>
        /// Returns true only when a download ran and produced data. It returns false both when no
        /// refresh was needed and when the download failed, so the result alone can't tell those
        /// two cases apart.
        /// </summary>
        public async Task<bool>  RefreshCustomerInfo(bool force = false)
        {
            Logger.Info("Refreshing customer info...");

            // With force set, the stored-record and API hash checks are skipped entirely.
            var needsRefresh = force || await CustomerInfoNeedsUpdate();

            if (needsRefresh)
            {
                Logger.Info("Customer info needs to be updated");
                var customerInfo = await GetNewCustomerInfo();

                // Holidays are cleared only when a download succeeded, so a failed download
                // (customerInfo null) keeps the old rows.
                if (customerInfo != null)
                    _db.HolidayDefinitions.DeleteAll();
                // When data arrived but Holidays is null, the holiday table was just cleared and
                // stays empty.
                if (customerInfo?.Holidays != null)
                {
                    _db.HolidayDefinitions.UpsertAll(customerInfo?.Holidays, true);
                }

                return customerInfo != null;
            }

            Logger.Info("Customer info does not need to be updated");
            return false;
        }

        /// <summary>
        /// A null record returns before any setting or row changes. The time server is applied
        /// first, and the time service is refreshed right away when a non-empty value arrives.
        /// </summary>
        public void SaveCustomerInfo(CustomerInfo customerInfo, string hash)
        {
            if (customerInfo == null)
            {
                Logger.Warn("New customer info received from API is NULL - local database will not be updated.");
                return;
            }

            if (!string.IsNullOrEmpty(customerInfo.TimeServer))
            {
                _settingsService.TimeServer = customerInfo.TimeServer;
                _timeService.Refresh();
            }

            // Both tables are emptied before the upsert, so each holds at most one row;
            // GetCustomerInfo relies on this when it reads the first row.
            _db.CustomerInfo.DeleteAll();
            _db.GlobalListConfigurations.DeleteAll();

            _db.CustomerInfo.Upsert(customerInfo);
            if (customerInfo.ListConfiguration != null)
            {
                _db.GlobalListConfigurations.Upsert(customerInfo.ListConfiguration);
            }

            // The stored hash is what CustomerInfoNeedsUpdate later sends to the API.
            _settingsService.AddOrUpdate("CustomerInfoHash", hash, string.Empty);
            _settingsService.AddOrUpdate("CustomerName", customerInfo.CustomerName, string.Empty);
            _settingsService.AddOrUpdate("CorrectiveActionRetryLimit", customerInfo.RetryLimit, 0);
            _settingsService.AddOrUpdate("LogLevel", (int)customerInfo.LogLevel);

            // Reads the current HasTimedLogs value, with false as the given default, and writes
            // that same value back.
            var hasTimedLogs = _settingsService.GetBool("HasTimedLogs", false);
            _settingsService.AddOrUpdate("HasTimedLogs", hasTimedLogs);
			_settingsService.AddOrUpdate("GroupId", (int?)customerInfo.GroupId, 0);
            _settingsService.AddOrUpdate("LocationId", (int?)customerInfo.LocationId, 0);
                      
            _settingsService.SaveS3Credentials(customerInfo.S3Credentials);

            // Runs even when ListConfiguration is null, so the list behaviour settings still
            // receive values.
            SetGlobalListConfigSettings(customerInfo.ListConfiguration);

            _settingsService.AddOrUpdate("AssessmentServer", customerInfo.AssessmentServer);
            _settingsService.AddOrUpdate("IsAssessmentUser", (bool?)customerInfo.IsAssessmentUser, false);
            _settingsService.AddOrUpdate("IsTaskUser", (bool?)customerInfo.IsTaskUser, false);
            _settingsService.AddOrUpdate("IsMessageUser", (bool?)customerInfo.IsMessageUser, false);

            // The new level takes effect on the running logger at once, not only in settings.
            Logger.Current.LogLevel = customerInfo.LogLevel;
            Logger.Info("Log level set to " + customerInfo.LogLevel);

            var syncTime = customerInfo.PhoneHomeTime;
            // A null PhoneHomeTime is stored as a null string.
            _settingsService.AddOrUpdate("SyncTime", syncTime?.ToString());

            if (syncTime != null)
                Logger.Info("Daily sync time set to " + syncTime + ".");
            else
                Logger.Info("Daily sync time set to null. Will use default time when scheduling daily sync.");
        }

        /// <summary>
        /// An exception from the API returns null with nothing saved. A null response or null Data
        /// reaches SaveCustomerInfo as null, which only logs a warning, and null is returned.
        /// </summary>
        private async Task<CustomerInfo> GetNewCustomerInfo()
        {
            DataResult<CustomerInfo> response;
            CustomerInfo data;
            string hash;

            try
            {
                response = await _apiDataService.GetCustomerInfo();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to pull customer info from the server: " + ex.Message);
                return null;
            }

            data = response?.Data;
            // Responses that are not a HashableResult store an empty hash.
            hash = response is HashableResult<CustomerInfo> withHash ? withHash.Hash : string.Empty;

            SaveCustomerInfo(data, hash);

            return data;
        }

	    private void SetGlobalListConfigSettings(GlobalListConfiguration listConfiguration)
	    {
		    // A default instance stands in for a missing configuration, so every key below is
		    // still written.
		    if (listConfiguration == null)
			    listConfiguration = new GlobalListConfiguration();

		    _settingsService.AddOrUpdate("ListBehaviorConfirmWhenIncomplete", listConfiguration.ConfirmWhenIncomplete, true);
		    _settingsService.AddOrUpdate("ListBehaviorAllowSkip", listConfiguration.AllowSkip, true);
		    _settingsService.AddOrUpdate("ListBehaviorHideCompleted", listConfiguration.HideCompleted, false);
		    _settingsService.AddOrUpdate("ListBehaviorHideExpired", listConfiguration.HideExpired, false);
		    _settingsService.AddOrUpdate("CorrectiveActionAllowTextEntry", listConfiguration.AllowTextEntry, false);
		    _settingsService.AddOrUpdate("ListViewNoShowInSpec", listConfiguration.NoShowInSpec, false);
	    }

	    /// <summary>
	    /// The list configuration lives in its own table and is attached here; it stays null if
	    /// that table is empty. Returns null when no customer row is stored.
	    /// </summary>
	    public CustomerInfo GetCustomerInfo()
        {
	        var customerInfo = _db.CustomerInfo.GetAll().FirstOrDefault();
	        if (customerInfo != null)
	        {
				var listConfiguration = _db.GlobalListConfigurations.GetAll().FirstOrDefault();
				customerInfo.ListConfiguration = listConfiguration;
				return customerInfo;
			}

            return null;
        }

        /// <summary>
        /// A stored record whose TimeZoneOffset is 0 forces an update. With no stored record,
        /// customerInfo?.TimeZoneOffset is null, and null == 0 is false, so the API hash check
        /// decides instead. Any exception yields false, so a failed check skips the refresh rather
        /// than forcing one.
        /// </summary>
        private async Task<bool> CustomerInfoNeedsUpdate()
        {
            var currentHash = _settingsService.GetString("CustomerInfoHash");

            try
            {
                var customerInfo = GetCustomerInfo();
                if (customerInfo?.TimeZoneOffset == 0)
                    return true;

                if (await _apiDataService.CustomerInfoNeedsUpdate(currentHash))
                    return true;
            }
            catch (Exception)
            {
                Logger.Error("Failed while checking customer info hash (" + currentHash + ")");
                return false;
            }

            return false;
        }

	    public string GetCustomerInfoTimeZone()
	    {
		    // Returns null when no customer row is stored.
		    var customerInfo = _db.CustomerInfo.GetAll().FirstOrDefault();
		    return customerInfo?.TimeZone;
	    }

	    /// <summary>
	    /// With no stored row, both warning blocks run, because TimeZone is then null too. The
	    /// marker values are written twice, and the method returns false.
	    /// </summary>
	    public bool IsSystemTimeZoneValid()
	    {
		    var customerInfo = _db.CustomerInfo.GetAll().FirstOrDefault();

		    if (customerInfo == null)
		    {
			    Logger.Warn("Customer Info is NULL - invalidating hash to force reset on next sync.");
			    _settingsService.AddOrUpdate("CustomerInfoHash", "INVALID-CUSTOMERINFO-RESET-HASH");
			    _settingsService.AddOrUpdate("LocationApiKey", "INVALID-LOCATION-RESET-KEY");
		    }

		    if (customerInfo?.TimeZone == null)
		    {
			    Logger.Warn("Customer Info TimeZone is NULL - invalidating hash to force reset on next sync.");
			    _settingsService.AddOrUpdate("CustomerInfoHash", "INVALID-CUSTOMERINFO-RESET-HASH");
			    _settingsService.AddOrUpdate("LocationApiKey", "INVALID-LOCATION-RESET-KEY");
		    }

		    var systemTimeZone = TimeHelper.SystemTimeZone;
		    var customerTimeZone = customerInfo?.TimeZone;

		    if (customerTimeZone == null)
		    {
			    Logger.Warn($"Unable to find time zone mapping for {customerInfo?.TimeZone}.");
			    return false;
		    }

		    // Matching zone identifiers are valid without any offset lookup.
		    if (customerTimeZone.Equals(systemTimeZone))
		    {
			    return true;
		    }

		    Logger.Warn($"System time zone '{systemTimeZone}' does not match expected time zone '{customerTimeZone}'. Comparing their base UTC offsets...");

		    // Only the base offsets from TimeHelper are compared. For example, two differently
		    // named zones that both return +01:00 count as valid, while +01:00 against +02:00
		    // returns false.
		    var systemTimeZoneCityOffset = TimeHelper.GetBaseUtcOffsetForTimeZone(systemTimeZone);
		    var customerTimeZoneCityOffset = TimeHelper.GetBaseUtcOffsetForTimeZone(customerTimeZone);

		    if (TimeSpan.Compare(systemTimeZoneCityOffset, customerTimeZoneCityOffset) == 0)
		    {
			    Logger.Info($"Base UTC offsets match - system time zone '{systemTimeZone}' will be considered valid.");
			    return true;
		    }

		    Logger.Warn($"System time zone '{systemTimeZone}' base UTC offset '{systemTimeZoneCityOffset}' does NOT match expected time zone '{customerTimeZone}' base UTC offset '{customerTimeZoneCityOffset}'. System time zone is NOT valid.");

		    return false;
	    }
	}
}
