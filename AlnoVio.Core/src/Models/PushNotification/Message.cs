/*
 * Carries a push message: its title, body, the topic it belongs to, and extra key/value data.
 */
using System.Collections.Generic;

namespace AlnoVio.Core.Models.PushNotification
{
    public class Message
    {
        public string Title { get; set; }

        public string Body { get; set; }

        public string Topic { get; set; }

        public IDictionary<string, string> Data { get; set; }
    }
}
