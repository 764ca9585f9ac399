/*
 * Declares the client message contract. It fetches messages, pulls definitions with a completion
 * callback and pushes a message entry with a response. It also offers synchronous ToMessageEntry
 * conversion and manages stored sensor alerts by int id or by title and body.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models.Message;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Contracts.Services
{
    public interface IMessageService
    {
        Task<IList<ClientMessage>> GetMessages(bool getOnlyActiveMessages);
        Task PullMessageDefinitions(TaskCompletedCallback taskCallback);
        Task<ClientMessageEntry> PushMessageEntry(ClientMessage message, string response);
        ClientMessageEntry ToMessageEntry(ClientMessage message);
        Task<bool> PushEntries();
        /// <summary>
        /// Adding and removing alerts both return an int through the task, while clearing expired
        /// alerts returns a bool.
        /// </summary>
        Task<int> AddSensorAlert(SensorAlertData alert);
        Task<SensorAlertData> GetSensorAlert(int id);
        Task<SensorAlertData> GetSensorAlert(string title, string body);
        Task<int> RemoveSensorAlert(int id);
        Task<bool> ClearExpiredSensorAlerts();
    }
}
