using System;
using System.Threading.Tasks;

namespace IXVEVO.PlatformCertificate.Http.Wrapper
{
    /// <summary>
    ///     The HTTP calls the validator makes, so tests can serve them
    /// </summary>
    public interface IHttpClientWrapper : IDisposable
    {
        /// <summary>
        ///     Downloads the body of a GET request
        /// </summary>
        /// <param name="requestUri">The address</param>
        /// <returns>The response body</returns>
        Task<byte[]> GetByteArrayAsync(string requestUri);
    }
}
