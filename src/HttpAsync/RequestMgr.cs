using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace HttpAsync
{
    /// <summary>
    /// Status code and body text of one HTTP reply.
    /// </summary>
    public class HttpResult
    {
        public int StatusCode { get; set; }
        public string Response { get; set; }
    }

    /// <summary>
    /// A small wrapper over one HttpClient for the requests sent to the local daemon.
    /// </summary>
    public class RequestMgr : IDisposable
    {
        private readonly HttpClient _client;

        public RequestMgr(HttpMessageHandler handler = null)
        {
            _client = new HttpClient(handler ?? new HttpClientHandler());
        }

        /// <summary>
        /// Sends a PUT and returns the reply whatever its status. A null body sends no content.
        /// </summary>
        public async Task<HttpResult> PUT(string uri, string body, string contentType)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Put, uri))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body, Encoding.UTF8, contentType);
                }
                using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                {
                    string text = response.Content == null
                        ? string.Empty
                        : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new HttpResult { StatusCode = (int)response.StatusCode, Response = text };
                }
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
