using System.Net;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    /// <summary>
    /// Same shape as the Responses ApiResponse but in this namespace, with no error message or
    /// error response.
    /// </summary>
    public class ApiResponse
    {
        /// <summary>
        /// The raw API response.
        /// </summary>
        public string RawResponse { get; set; }

        /// <summary>
        /// Whether the response from the API was successful or errored.
        /// </summary>
        public bool IsResponseSuccessful { get; set; }

        /// <summary>
        /// The <see cref="HttpStatusCode"/> of the response.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// Represents an <see cref="ApiResponse"/> containing the specified type. The instance returned from the API is found in the <see cref="ApiResponse{T}.ResponseData"/> property.
    /// </summary>
    public class ApiResponse<T> : ApiResponse
    {
        /// <summary>
        /// The object prescribed by the HttpResponse..
        /// </summary>
        public T ResponseData { get; set; }
    }
}
