using System;
using System.Net;

namespace AlnoVio.Core.Services.Responses
{
    public class ApiResponse
    {
        /// <summary>
        /// The raw API response.
        /// </summary>
        public String RawResponse { get; set; }

        /// <summary>
        /// Whether the response from the API was successful or errored.
        /// </summary>
        public Boolean IsResponseSuccessful { get; set; }

        /// <summary>
        /// The <see cref="System.Net.HttpStatusCode"/> of the response.
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Used as the exception message when ThrowIfError finds a status of 400 or more.
        /// </summary>
        public string ErrorMessage { get; set; }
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
        public AlnoVio.Core.Services.ApiModels.ErrorResponse ErrorResponse { get; set; }

        /// <summary>
        /// The status code is checked first; a body error is only thrown for statuses below 400,
        /// and that exception has no StatusCode.
        /// </summary>
        public void ThrowIfError()
        {
            if ((int) StatusCode >= 400)
            {
                throw new ApiException(ErrorMessage) {StatusCode = StatusCode};
            }

            if (ErrorResponse?.Error != null)
            {
                throw new ApiException(ErrorResponse.Error.Message);
            }
        }
    }
}
