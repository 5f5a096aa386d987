/*
 * Stand-in for the marketing framework's web client helper (the host): sends a GET or a POST with
 * the given headers and returns the response text. An HTTP error comes back as the WebException
 * that carries the HttpWebResponse, a connection that fails as one without a response. The setting
 * HubSpot:ApiUrl (environment variable HubSpot__ApiUrl), where given, takes the place of
 * https://api.hubapi.com, so that the HubSpot stand-in server can answer.
 */
using System.Net;
using Microsoft.Extensions.Configuration;

namespace Episerver.Marketing.Common.Helpers
{
    public interface IWebClientHelper
    {
        string GetResponse(string url, string userName, string password, Dictionary<string, string> headers);
        string HttpPostData(string url, string userName, string password, Dictionary<string, string> headers, string data);
    }

    public class WebClientHelper : IWebClientHelper
    {
        private const string HubSpotApiUrl = "https://api.hubapi.com";
        private readonly string _apiUrl;

        public WebClientHelper(IConfiguration configuration)
        {
            _apiUrl = configuration["HubSpot:ApiUrl"];
        }

        public string GetResponse(string url, string userName, string password, Dictionary<string, string> headers)
        {
            return Send(CreateRequest(url, WebRequestMethods.Http.Get, userName, password, headers));
        }

        public string HttpPostData(string url, string userName, string password, Dictionary<string, string> headers, string data)
        {
            var request = CreateRequest(url, WebRequestMethods.Http.Post, userName, password, headers);
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(data ?? "");
            }
            return Send(request);
        }

        private HttpWebRequest CreateRequest(string url, string method, string userName, string password, Dictionary<string, string> headers)
        {
            if (!string.IsNullOrEmpty(_apiUrl) && url.StartsWith(HubSpotApiUrl, StringComparison.OrdinalIgnoreCase))
            {
                url = _apiUrl.TrimEnd('/') + url.Substring(HubSpotApiUrl.Length);
            }
            var request = WebRequest.CreateHttp(url);
            request.Method = method;
            if (userName != null)
            {
                request.Credentials = new NetworkCredential(userName, password);
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                switch (header.Key)
                {
                    case "User-Agent":
                        request.UserAgent = header.Value;
                        break;
                    case "Content-Type":
                        request.ContentType = header.Value;
                        break;
                    default:
                        request.Headers[header.Key] = header.Value;
                        break;
                }
            }
            return request;
        }

        private static string Send(HttpWebRequest request)
        {
            using var response = request.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream());
            return reader.ReadToEnd();
        }
    }
}
