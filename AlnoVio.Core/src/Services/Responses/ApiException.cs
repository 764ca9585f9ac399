using System;
using System.Net;

namespace AlnoVio.Core.Services.Responses
{
    /// <summary>
    /// Represents an exception which occurs when an API error (HTTP 400 and above) response is returned.
    /// </summary>
    public class ApiException : Exception
    {
        public HttpStatusCode? StatusCode { get; set; }

        public ApiException() { }
        public ApiException(string message) : base(message) { }
        public ApiException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Puts the numeric and named status code first when one is set, for example "404
        /// (NotFound) ".
        /// </summary>
        public override string ToString()
        {
            return (this.StatusCode != null ? $"{(int)StatusCode} ({StatusCode}) " : string.Empty) + base.ToString();
        }

    }
}
