/*
 * Declares an HTTP client that sends requests with optional headers, a body and custom
 * serializers, and returns a typed ApiResponse. It also has a byte download from a prepared
 * request.
 */
using AlnoVio.Core.Services.Responses;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlnoVio.Core.Services
{
    public interface IApiClient
    {
		/// <summary>
		/// When serialize or deserialize is null the implementation decides the format, since both
		/// default to null.
		/// </summary>
		Task<ApiResponse<T>> SendRequestAsync<T>(
            Uri url,
			HttpMethod httpMethod,
			IDictionary<string, string> headers = null,
			object requestData = null,
			Func<object, HttpContent> serialize = null,
			Func<string, T> deserialize = null);

		Task<ApiResponse<byte[]>> DownloadFileAsync(HttpRequestMessage request);
    }
}
