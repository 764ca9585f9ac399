using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlnoVio.Logging;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Logs each request and its response (method, address, status and bodies) before passing
    /// them on. Used when the log level is Debug or lower.
    /// </summary>
    public class HttpLoggingHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var requestBody = request.Content != null ? await request.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            Logger.Debug($"HTTP request: {request.Method} {request.RequestUri} {requestBody}");

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var responseBody = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            Logger.Debug($"HTTP response: {(int)response.StatusCode} {response.StatusCode} {request.RequestUri} {responseBody}");

            return response;
        }
    }
}
