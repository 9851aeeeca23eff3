// Stand-in for the maker's crash-reporting client (Elrolix4Net): posts the report as JSON to the Elrolix API at the
// address that the ElrolixApiEndpoint setting names.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text.Json;

namespace Mindscape.Elrolix4Net
{
    public class ElrolixClient
    {
        private readonly string _apiKey;

        public ElrolixClient(string apiKey)
        {
            _apiKey = apiKey;
        }

        public void Send(Exception exception, IList<string> tags) => Send(exception, tags, new Dictionary<string, string>());

        public void Send(Exception exception, IList<string> tags, IDictionary<string, string> customData)
        {
            try
            {
                var report = JsonSerializer.Serialize(new { Type = exception.GetType().FullName, exception.Message, exception.StackTrace, Tags = tags, CustomData = customData });
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(ConfigurationManager.AppSettings["ElrolixApiEndpoint"]), "crashreports")) { Content = new StringContent(report) };
                    request.Headers.Add("X-ApiKey", _apiKey);
                    client.Send(request);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
