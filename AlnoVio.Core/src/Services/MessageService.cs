/*
 * Stores server messages and this tablet's replies in the local database, moves them in both
 * directions, and also stores sensor alerts. PullMessageDefinitions replaces the stored
 * definitions with the server's list and rebuilds the synced replies from it. GetMessages reads
 * that store and, when asked for active messages, hides any message that has a stored reply. A
 * reply is saved as unsynced before it is sent, so a failed push loses nothing and PushEntries can
 * send it again later. The message methods never catch UnauthorizedAccessException, so it reaches
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoVio.Core.Contracts.Services;
using AlnoVio.Core.Data;
using AlnoVio.Core.Models.Message;
using AlnoVio.Logging;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Messages from the server and this tablet's replies to them, plus the sensor alerts kept on
    /// the device.
    /// </summary>
    public class MessageService : IMessageService
    {
        private readonly IApiDataService _apiDataService;
        private readonly IRensaZaDatabase _db;
        private readonly ITimeService _timeService;
        private readonly ISettingsService _settingsService;

        public MessageService(
            IApiDataService apiDataService,
            IRensaZaDatabase db,
            ITimeService timeService,
            ISettingsService settingsService)
        {
            _apiDataService = apiDataService;
            _db = db;
            _timeService = timeService;
            _settingsService = settingsService;
        }

        #region Messages

        /// <summary>
        /// Active messages are the ones this tablet has not answered yet. Read at once: a message
        /// opened from a notification is looked up right after the list is reloaded.
        /// </summary>
        public Task<IList<ClientMessage>> GetMessages(bool getOnlyActiveMessages)
        {
            // Newest first by CreatedAt; definitions with equal CreatedAt keep the order GetAll
            // returned them in.
            var definitions = _db.ClientMessageDefinitions.GetAll().OrderByDescending(d => d.CreatedAt).ToList();
            if (getOnlyActiveMessages)
            {
                // Any stored entry counts as an answer, sent or not, so a reply saved while
                // offline already hides its message. Example: entries for ids 5 and 7 leave only
                // the definitions whose ExternalMessageId is neither 5 nor 7.
                var answered = new HashSet<int>(_db.ClientMessageEntries.GetAll().Select(e => e.ExternalMessageId));
                definitions = definitions.Where(d => !answered.Contains(d.ExternalMessageId)).ToList();
            }

            // Id is the local row's Id and ExternalMessageId is the server's id; replies are
            // linked to their message by ExternalMessageId.
            IList<ClientMessage> messages = definitions.Select(d => new ClientMessage
            {
                Id = d.Id,
                ExternalMessageId = d.ExternalMessageId,
                Date = d.CreatedAt,
                Title = d.MessageTitle,
                Description = d.MessageBody,
                SentBy = d.SentBy,
                ResponseRequired = d.ResponseRequired
            }).ToList();
            return Task.FromResult(messages);
        }

        public async Task PullMessageDefinitions(TaskCompletedCallback taskCallback)
        {
            Logger.Info("Refreshing message definitions from server");
            bool result;
            // When nothing throws, there is exactly one callback call: false for a null list or a
            // caught error, true after saving. An UnauthorizedAccessException propagates and skips
            // the callback.
            try
            {
                var definitions = await _apiDataService.GetMessageDefinitions();
                // A null list counts as failure and leaves the stored messages as they are. An
                // empty list is not a failure: it clears all definitions and all synced replies.
                if (definitions == null)
                {
                    Logger.Warn("No message definitions received from the server");
                    taskCallback?.Invoke(false);
                    return;
                }

                // The deletes and inserts go through one RunInTransaction call, so they are
                // grouped as a single unit of work.
                _db.RunInTransaction(() =>
                {
                    _db.ClientMessageDefinitions.DeleteAll();
                    // Replies already on the server come back with the messages; unsent ones stay.
                    _db.ClientMessageEntries.DeleteMultiple(_db.ClientMessageEntries.Get(e => e.IsSynced).Select(e => e.Id).ToList());

                    foreach (var definition in definitions)
                    {
                        _db.ClientMessageDefinitions.Upsert(definition);
                        // A definition without Responses is stored with no replies. Each server
                        // reply becomes a synced entry whose LastSyncedDateTime is the server's
                        // ReceivedAt.
                        foreach (var response in definition.Responses ?? new List<ClientResponse>())
                        {
                            _db.ClientMessageEntries.Upsert(new ClientMessageEntry
                            {
                                ExternalMessageId = definition.ExternalMessageId,
                                Title = definition.MessageTitle,
                                Response = response.Response,
                                CreatedAt = response.CreatedAt,
                                LastSyncedDateTime = response.ReceivedAt,
                                IsSynced = true
                            });
                        }
                    }
                });

                Logger.Info($"Saved {definitions.Count} message definition(s)");
                result = true;
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error("Error occurred while pulling message definitions. " + e.Message);
                result = false;
            }

            taskCallback?.Invoke(result);
        }

        /// <summary>
        /// CreatedAt uses network time rather than the device clock. Response is left for the
        /// caller to fill in, and IsSynced false marks the entry for PushEntries.
        /// </summary>
        public ClientMessageEntry ToMessageEntry(ClientMessage message)
        {
            return new ClientMessageEntry
            {
                ExternalMessageId = message.ExternalMessageId,
                Title = message.Title,
                CreatedAt = _timeService.NetworkTime,
                IsSynced = false
            };
        }

        public async Task<ClientMessageEntry> PushMessageEntry(ClientMessage message, string response)
        {
            // The entry is stored before sending so the reply survives a failed push. PushEntry's
            // result is dropped; the caller can check the entry's IsSynced instead.
            var entry = ToMessageEntry(message);
            entry.Response = response;
            _db.ClientMessageEntries.Upsert(entry);

            await PushEntry(entry);
            return entry;
        }

        /// <summary>
        /// True when no reply is left unsent.
        /// </summary>
        public async Task<bool> PushEntries()
        {
            // Stops at the first failure, so the replies after it wait for a later call. With
            // nothing unsent, the result is true.
            var entries = _db.ClientMessageEntries.Get(e => !e.IsSynced).ToList();
            var allPushed = true;
            foreach (var entry in entries)
            {
                if (!await PushEntry(entry))
                {
                    allPushed = false;
                    break;
                }
            }
            return allPushed;
        }

        private async Task<bool> PushEntry(ClientMessageEntry entry)
        {
            try
            {
                // A false answer and a caught exception both count as not sent, and the entry
                // stays unsynced for a later PushEntries.
                if (!await _apiDataService.SaveClientMessageEntry(entry))
                {
                    Logger.Info($"Reply to message {entry.ExternalMessageId} not accepted, will attempt again later");
                    return false;
                }
            }
            catch (Exception e) when (!(e is UnauthorizedAccessException))
            {
                Logger.Error($"Failed while pushing the reply to message {entry.ExternalMessageId}: {e.Message}");
                return false;
            }

            // Only an accepted reply is marked synced, stamped and saved back. After that,
            // PullMessageDefinitions may delete it and replace it with the server's copy.
            entry.IsSynced = true;
            entry.LastSyncedDateTime = _timeService.NetworkTime;
            _db.ClientMessageEntries.Upsert(entry);
            return true;
        }

        #endregion

        #region Sensor alerts

        public Task<int> AddSensorAlert(SensorAlertData alert)
        {
            // Runs on the thread pool and returns the alert's Id as it reads after Upsert.
            return Task.Run(() =>
            {
                _db.SensorAlerts.Upsert(alert);
                return alert.Id;
            });
        }

        public Task<SensorAlertData> GetSensorAlert(int id)
        {
            return Task.Run(() => _db.SensorAlerts.Get(id));
        }

        public Task<SensorAlertData> GetSensorAlert(string title, string body)
        {
            // Title and body must both match exactly; the first match is returned, or the default
            // when none matches.
            return Task.Run(() => _db.SensorAlerts.Get(a => a.SensorAlertTitle == title && a.SensorAlertBody == body).FirstOrDefault());
        }

        public Task<int> RemoveSensorAlert(int id)
        {
            // Returns the int result of Delete unchanged.
            return Task.Run(() => _db.SensorAlerts.Delete(id));
        }

        public Task<bool> ClearExpiredSensorAlerts()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Only alerts expiring strictly before network time are removed, so one
                    // expiring exactly now is kept. Unlike the message methods, this catches every
                    // exception, UnauthorizedAccessException included, and returns false.
                    var now = _timeService.NetworkTime;
                    var expired = _db.SensorAlerts.Get(a => a.Expiration < now).Select(a => a.Id).ToList();
                    var removed = _db.SensorAlerts.DeleteMultiple(expired);
                    Logger.Info($"Removed {removed} expired sensor alert(s)");
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to clear expired sensor alerts: " + e.Message);
                    return false;
                }
            });
        }

        #endregion
    }
}
