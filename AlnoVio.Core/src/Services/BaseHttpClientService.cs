/*
 * Sends HTTP requests for derived API services and wraps each outcome in an ApiResponse<T> with
 * the status code, a success flag, the raw body text and data parsed by a caller-supplied handler.
 * The shared properties (auth headers, default query parameters, an optional body serializer and a
 * timeout) are set before calling, and each request then opts in to the auth headers and, for
 * SendRequestAsync, the default parameters. Every call creates and disposes its own
 * HttpClientHandler and HttpClient. A 401 response throws UnauthorizedAccessException by default;
 * SendRequestAsync logs and swallows other exceptions, while DownloadFileAsync and UploadDataAsync
 * let them propagate.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlnoVio.Core.Extensions;
using AlnoVio.Core.Services.RensaZaApi.ResponseModels;
using AlnoVio.Logging;
using Newtonsoft.Json;

namespace AlnoVio.Core.Services
{
    public abstract class BaseHttpClientService
    {
        /// <summary>
        /// Copied onto a request only when the caller passes includeAuthHeaders as true; null means
        /// no headers are added even then.
        /// </summary>
        public IDictionary<string, string> AuthHeaders { get; set; }
        /// <summary>
        /// Merged into the query string by SendRequestAsync, overwriting any same-named parameter
        /// already in the URL.
        /// </summary>
        public IDictionary<string, string> DefaultUrlParams { get; set; }
        /// <summary>
        /// When set, this replaces Newtonsoft.Json serialization of SendRequestAsync bodies; its
        /// result is sent as-is as UTF-8 JSON content.
        /// </summary>
        public Func<object, string> RequestDataSerializingDelegate { get; set; }
        /// <summary>
        /// Used by SendRequestAsync and UploadDataAsync only; DownloadFileAsync uses its own fixed
        /// ten-minute timeout.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 600;

        /// <summary>
        /// A null httpMethod means GET. The returned response keeps its default values if a non-401
        /// exception occurs, so callers should check IsResponseSuccessful and StatusCode rather
        /// than expect an exception.
        /// </summary>
        protected async Task<ApiResponse<TResponse>> SendRequestAsync<TResponse>(string url,
            Func<string, TResponse> responseDataHandler,
            HttpMethod httpMethod = null,
            bool includeAuthHeaders = false,
            bool includeDefaultUrlParams = true,
            object requestBody = null,
            bool throwOnUnauthorized = true)
        {
            ApiResponse<TResponse> response = new ApiResponse<TResponse>();

            var builder = new UriBuilder(url);
            Random rand = new Random();
            // A random number from 0 to 998 that tags every log line of this call, so lines from
            // concurrent requests can be matched up.
            int Id = rand.Next(999);

            if (httpMethod == null)
            {
                httpMethod = HttpMethod.Get;
            }
            string requestBodyJson = null;

            if(requestBody != null)
            {
                // Only non-null bodies are serialized; a null body leaves requestBodyJson null and
                // the request goes out without content.
                requestBodyJson = RequestDataSerializingDelegate != null ?
                    RequestDataSerializingDelegate?.Invoke(requestBody) :
                    JsonConvert.SerializeObject(requestBody);
            }
            if (DefaultUrlParams != null && includeDefaultUrlParams)
            {
                var querystringCollection = System.Web.HttpUtility.ParseQueryString(builder.Query);
                foreach (var urlParam in DefaultUrlParams)
                {
                    querystringCollection[urlParam.Key] = urlParam.Value;
                }
                builder.Query = querystringCollection.ToString();
            }
            
            Logger.Info($"Request:[{Id}] Sending request to {builder.Uri.ToString()}");

            try
            {
                // Everything from building the request to reading the response sits inside the
                // try, so network errors, timeouts and handler failures reach the generic catch
                // below.
                using (HttpRequestMessage request = new HttpRequestMessage(httpMethod, builder.Uri))
                {
                    if (requestBodyJson != null)
                    {
                        request.Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json");
                    }
                    if (AuthHeaders != null && includeAuthHeaders)
                    {
                        foreach (var authHeader in AuthHeaders)
                        {
                            // HttpRequestHeaders.Add validates names, so an entry that is a
                            // content header such as Content-Type throws here and is logged by the
                            // generic catch.
                            request.Headers.Add(authHeader.Key, authHeader.Value);
                        }
                    }

                    request.Headers.Add("User-Agent", "alnovio");
                    request.Headers.Add("X-Brirevan-Agent", "alnovio");

                    // A fresh handler and client per call, both disposed when the response has
                    // been read.
                    using (HttpClientHandler handler = new HttpClientHandler())
                    using (HttpClient client = new HttpClient(handler)
                    {
                        Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
                    })
                    using (var responseMessage = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        // With throwOnUnauthorized false, a 401 does not stop the method: the body
                        // is still read and the fields below are filled as for any other failure.
                        if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            response.IsResponseSuccessful = false;
                            response.StatusCode = responseMessage.StatusCode;
                            if (throwOnUnauthorized)
                            {
                                Logger.Info($"Request:[{Id}] Status code from server: [{(int)response.StatusCode}], {response.StatusCode}, message: {response.RawResponse}");
                                throw new UnauthorizedAccessException("API returned 401 (Unauthorized)");
                            }
                        }
                        var responseString = responseMessage.Content == null ? null : await responseMessage.Content.ReadAsStringAsync();
                        // A 400 only gets an extra log line with the body; the fields set here are
                        // overwritten below.
                        if (responseMessage.StatusCode == System.Net.HttpStatusCode.BadRequest)
                        {
                            response.IsResponseSuccessful = false;
                            response.StatusCode = responseMessage.StatusCode;
                            Logger.Info($"Request:[{Id}] API returned 400 (BadRequest): " + responseString);

                        }
                        // ResponseData is parsed only for a 2xx status with a non-blank body and a
                        // handler; otherwise it stays default(TResponse), so a 204 or an empty 200
                        // gives default data with IsResponseSuccessful true.
                        if (responseMessage.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseString) && responseDataHandler != null)
                        {
                            response.ResponseData = responseDataHandler.Invoke(responseString);
                        }

                        // These assignments run for every status that was not thrown, so the final
                        // fields always reflect the actual response, whatever the 401 or 400
                        // branches set earlier.
                        response.RawResponse = responseString;
                        response.StatusCode = responseMessage.StatusCode;
                        response.IsResponseSuccessful = responseMessage.IsSuccessStatusCode;
                        if(response.IsResponseSuccessful == false)
                        {
                            Logger.Info($"Request:[{Id}] Response from server: {responseString}");
                        }
                        Logger.Info($"Request:[{Id}] Status code from server: [{(int)responseMessage.StatusCode}], {responseMessage.StatusCode}");
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Rethrown so the 401 signal reaches the caller instead of being swallowed by the
                // general catch below.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception ends here: it is logged, and the method returns whatever
                // had been filled into the response so far.
                Logger.Info($"Request:[{Id}] Issue Encountered on Async Request: {ex.Message}");
                if(response != null)
                {
                    Logger.Info($"Request:[{Id}] Response: [Code]{response?.StatusCode}[Successful]{response?.IsResponseSuccessful}");
                }
            }
            return response;
        }

        private static HttpMessageHandler GetMessageHandler()
        {

            // Chooses the handler by log level: levels above Debug get a plain HttpClientHandler,
            // Debug and below wrap it in HttpLoggingHandler.
            if (Logger.Current.LogLevel > LogLevel.Debug)
                return new HttpClientHandler();

            return new HttpLoggingHandler {InnerHandler = new HttpClientHandler()};
        }

        /// <summary>
        /// Returns the body bytes only for a 2xx status; on failure ResponseData is null, and
        /// RawResponse is always null because the body is not decoded as text.
        /// </summary>
        public async Task<ApiResponse<byte[]>> DownloadFileAsync(string url, bool includeAuthHeaders = false, bool throwOnUnauthorized = true)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(url)))
            {
                if (AuthHeaders != null && includeAuthHeaders)
                {
                    foreach (var authHeader in AuthHeaders)
                    {
                        request.Headers.Add(authHeader.Key, authHeader.Value);
                    }
                }
                using (HttpClientHandler handler = new HttpClientHandler())
                using (HttpClient client = new HttpClient(handler)
                {
                    Timeout = new TimeSpan(0, 10, 0)
                })
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                {
                    // The whole body is read before the 401 check, so it is downloaded even when
                    // the method then throws.
                    byte[] data = response.Content == null ? null : await response.Content.ReadAsByteArrayAsync();
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        if (throwOnUnauthorized)
                        {
                            Logger.Info($"Status code from server: [{(int)response.StatusCode}], {response.StatusCode}");
                            throw new UnauthorizedAccessException("API returned 401 (Unauthorized)");
                        }
                    }
                    Logger.Info($"Status code from server: [{(int)response.StatusCode}], {response.StatusCode}");

                    return new ApiResponse<byte[]>()
                    {
                        ResponseData = response.IsSuccessStatusCode ? data : null,
                        IsResponseSuccessful = response.IsSuccessStatusCode,
                        StatusCode = response.StatusCode,
                        RawResponse = null
                    };
                }
            }
        }

        /// <summary>
        /// Posts raw bytes as ByteArrayContent without a content type, default query parameters or
        /// the User-Agent headers that SendRequestAsync adds, and with no try/catch, so network
        /// errors and timeouts propagate to the caller.
        /// </summary>
        protected async Task<ApiResponse<TResponse>> UploadDataAsync<TResponse>(string url,
            Func<string, TResponse> responseDataHandler, byte[] requestBody,
            bool includeAuthHeaders = false,
            bool throwOnUnauthorized = true)
        {
            ApiResponse<TResponse> response = new ApiResponse<TResponse>();

            var builder = new UriBuilder(url);

            HttpMethod httpMethod = HttpMethod.Post;
            // Checked after the UriBuilder is built, so a malformed url throws UriFormatException
            // before this null-body check runs.
            if (requestBody == null)
            {
                throw new Exception("Unable to upload with null body.");
            }
            
            Logger.Info("Sending request to "+url+", builder: "+ builder.Uri.ToString());

            using (HttpRequestMessage request = new HttpRequestMessage(httpMethod, builder.Uri))
            {
                request.Content = new ByteArrayContent(requestBody);
                if (AuthHeaders != null && includeAuthHeaders)
                {
                    foreach (var authHeader in AuthHeaders)
                    {
                        request.Headers.Add(authHeader.Key, authHeader.Value);
                    }
                }

                using (HttpClientHandler handler = new HttpClientHandler())
                using (HttpClient client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
                })
                using (var responseMessage = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                {
                    if (responseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        response.IsResponseSuccessful = false;
                        response.StatusCode = responseMessage.StatusCode;
                        if (throwOnUnauthorized)
                        {
                            Logger.Info($"Status code from server: [{(int)response.StatusCode}], {response.StatusCode}, message: {response.RawResponse}");
                            throw new UnauthorizedAccessException("API returned 401 (Unauthorized)");
                        }
                    }
                    var responseString = responseMessage.Content == null ? null : await responseMessage.Content.ReadAsStringAsync();
                    // Same parsing rule as SendRequestAsync: data only for a 2xx status with a
                    // non-blank body and a handler.
                    if (responseMessage.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseString) && responseDataHandler != null)
                    {
                        response.ResponseData = responseDataHandler.Invoke(responseString);
                    }

                    response.RawResponse = responseString;
                    response.IsResponseSuccessful = responseMessage.IsSuccessStatusCode;
                    if(response.IsResponseSuccessful == false)
                    {
                        Logger.Info("Response from server: " + responseString);
                    }
                    // Set again after the 401 branch so the final StatusCode matches the response
                    // whether or not that branch ran.
                    response.StatusCode = responseMessage.StatusCode;
                    Logger.Info($"Status code from server: [{(int)response.StatusCode}], {response.StatusCode}");
                }
            }
            return response;
        }
    }
}
