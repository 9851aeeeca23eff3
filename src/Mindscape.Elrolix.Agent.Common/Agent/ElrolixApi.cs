/*
 * Sends one HTTP request to the API and returns only its status code, or null when the request
 * fails, is cancelled or times out, or the endpoint is not a valid URI.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Mindscape.Elrolix.Agent.Common.Agent
{
    public static class ElrolixApi
    {
        public static HttpStatusCode? Send(HttpMethod method, string endpoint, string path, string apiKey, HttpContent content = null)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The path is resolved like a relative link: after an endpoint ending in
                    // "/api/" it is appended, but without the trailing slash it replaces "api".
                    var request = new HttpRequestMessage(method, new Uri(new Uri(endpoint), path)) { Content = content };
                    if (apiKey != null)
                        request.Headers.Add("X-ApiKey", apiKey);
                    return client.Send(request).StatusCode;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is UriFormatException)
            {
                return null;
            }
        }
    }
}
