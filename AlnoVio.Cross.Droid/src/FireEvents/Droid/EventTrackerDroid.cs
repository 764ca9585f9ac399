/*
 * Sends analytics events to Firebase Analytics. The two shorter overloads both feed into the
 * dictionary overload. That overload logs the event with no parameters when given null, and
 * otherwise copies each pair into a Bundle as a string.
 */
using System.Collections.Generic;
using AlnoVio.Core;
using Firebase.Analytics;
using Android.OS;
using Xamarin.Forms;

namespace FireEvents.Droid
{
    public class EventTrackerDroid : IEventTracker
    {
        public void SendEvent(string eventId)
        {
            SendEvent(eventId, null);
        }

        public void SendEvent(string eventId, string paramName, string value)
        {
            // Wraps the single name/value pair in a one-entry dictionary. A null paramName makes
            // the dictionary initializer throw ArgumentNullException.
            SendEvent(eventId, new Dictionary<string, string> { { paramName, value } });
        }

        public void SendEvent(string eventId, IDictionary<string, string> parameters)
        {
            // The analytics instance is fetched on every call from the current Forms context.
            FirebaseAnalytics analytics = FirebaseAnalytics.GetInstance(Forms.Context);

            if (parameters == null)
            {
                analytics.LogEvent(eventId, null);
                return;
            }

            var bundle = new Bundle();

            foreach (var param in parameters)
            {
                bundle.PutString(param.Key, param.Value);
            }

            analytics.LogEvent(eventId, bundle);

        }
	}
}
