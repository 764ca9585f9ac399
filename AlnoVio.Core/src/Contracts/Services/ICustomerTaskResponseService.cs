/*
 * Declares the customer task contract. It reads task definitions, task messages and their images
 * from local storage synchronously, and it pulls definitions and pushes entries, response entries
 * and corrective images asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Receives a single bool. Both PullTaskDefinitions and IMessageService.PullMessageDefinitions
    /// take it as a parameter.
    /// </summary>
    public delegate void TaskCompletedCallback(bool taskResult);

    public interface ICustomerTaskResponseService
    {
        IList<TaskDefinition> GetTaskDefinitions();
        Task<bool> PushEntries();
        Task PullTaskDefinitions(TaskCompletedCallback taskCallback);
        Task<TaskEntry> PushTaskEntry(TaskMessage message, IList<SliderImage> images);
        Task<TaskResponseEntry> PushTaskResponseEntry(TaskResponseDefinition def, IList<SliderImage> images);
        IList<TaskMessage> GetTasks(bool getOnlyActiveTasks);
        /// <summary>
        /// The location id is a string while the local checklist item id is an int. The images go
        /// up as SliderImage and come back as CorrectiveImage.
        /// </summary>
        Task<IList<CorrectiveImage>> PushCorrectiveImages(IList<SliderImage> images, string locationId, int localChecklistItemId, bool IsAssessmentItem);
        IList<TaskImage> GetTaskImages(int taskId);
        IList<TaskResponseImage> GetTaskResponseImages(int taskId);
    }
}
