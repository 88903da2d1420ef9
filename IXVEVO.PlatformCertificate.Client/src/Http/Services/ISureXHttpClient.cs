using System;
using System.Threading.Tasks;

namespace IXVEVO.PlatformCertificate.Http.Services;

/// <summary>
/// The client of the Sure X cloud service. Both replies are JSON of the form <c>{"body": "&lt;inner JSON&gt;"}</c>.
/// </summary>
public interface ISureXHttpClient : IDisposable
{
    /// <summary>
    /// Requests a nonce for the device; returns the reply body.
    /// </summary>
    /// <param name="uuid">The device UUID from the SUS payload.</param>
    Task<string?> InvokeNonceAsync(string uuid);

    /// <summary>
    /// Sends the signed certificate request; returns the reply body (the encrypted bundle).
    /// </summary>
    /// <param name="requestPayload">The <c>CertificateAuthRequest</c> JSON.</param>
    /// <param name="uuid">The device UUID from the SUS payload.</param>
    Task<string?> InvokeCertAuthAsync(string requestPayload, string uuid);
}
