/*
 * An event tracking contract that sends an event id alone, with one named parameter, or with a
 * dictionary of string parameters.
 */
using System.Collections.Generic;

namespace FireEvents
{
    public interface IEventTracker
    {
        void SendEvent(string eventId);
        void SendEvent(string eventId, string paramName, string value);
        void SendEvent(string eventId, IDictionary<string, string> parameters);
    }
}
