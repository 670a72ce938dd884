using System.Net.Http;
using System.Threading.Tasks;

namespace NVXTool
{
    /// <summary>
    /// .NET Framework's HttpClient has no PATCH helper.
    /// </summary>
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PatchAsync(this HttpClient Client, string RequestUri, HttpContent Content)
        {
            return Client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), RequestUri) { Content = Content });
        }
    }
}
