using System.Net.Http;
using System.Threading.Tasks;

namespace IXVEVO.PlatformCertificate.Http.Wrapper
{
    /// <summary>
    ///     Hands the calls on to an <see cref="HttpClient" />, which it owns
    /// </summary>
    public class HttpClientWrapper : IHttpClientWrapper
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        ///     Initializes a new instance of the <see cref="HttpClientWrapper" /> class
        /// </summary>
        /// <param name="httpClient">The client to use; disposed with this instance</param>
        public HttpClientWrapper(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <inheritdoc/>
        public Task<byte[]> GetByteArrayAsync(string requestUri)
        {
            return _httpClient.GetByteArrayAsync(requestUri);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
