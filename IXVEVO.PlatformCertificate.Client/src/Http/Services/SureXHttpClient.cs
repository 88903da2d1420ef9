using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Util.Exceptions;

namespace IXVEVO.PlatformCertificate.Http.Services;

/// <summary>
/// Calls the Sure X cloud service under the API base URL: <c>POST {ApiBaseUrl}/nonce/{uuid}</c> and
/// <c>POST {ApiBaseUrl}/certauth/{uuid}</c>.
/// </summary>
public class SureXHttpClient : ISureXHttpClient
{
    private readonly HttpClient _httpClient = new HttpClient();
    private readonly string _apiBaseUrl;
    private readonly ILoggerAdapter _logger;

    /// <summary>
    /// Initializes a new client for the service at <paramref name="apiBaseUrl"/>.
    /// </summary>
    /// <param name="apiBaseUrl">The base URL, e.g. <c>http://127.0.0.1:8123/api</c>.</param>
    /// <param name="logger">The logger.</param>
    public SureXHttpClient(string apiBaseUrl, ILoggerAdapter logger)
    {
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _logger = logger ?? NullLoggerAdapter.Instance;
    }

    /// <inheritdoc/>
    /// <exception cref="HttpException">Thrown when the service cannot be reached or answers with an error status.</exception>
    public async Task<string?> InvokeNonceAsync(string uuid)
    {
        try
        {
            return await PostAsync($"nonce/{uuid}", new StringContent(string.Empty));
        }
        catch (Exception ex)
        {
            throw HttpException.NonceRequestFailed(ex);
        }
    }

    /// <inheritdoc/>
    /// <exception cref="HttpException">Thrown when the service cannot be reached or answers with an error status.</exception>
    public async Task<string?> InvokeCertAuthAsync(string requestPayload, string uuid)
    {
        try
        {
            return await PostAsync($"certauth/{uuid}", new StringContent(requestPayload, Encoding.UTF8, "application/json"));
        }
        catch (Exception ex)
        {
            throw HttpException.CertAuthRequestFailed(ex);
        }
    }

    /// <summary>
    /// Disposes the underlying HTTP client.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private async Task<string> PostAsync(string path, HttpContent content)
    {
        var url = $"{_apiBaseUrl}/{path}";
        _logger.Information("POST {Url}", url);
        using (var response = await _httpClient.PostAsync(url, content))
        {
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The error body (e.g. {"error":"unknown nonce"}) goes into the message that reaches the status.
                throw new HttpRequestException($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }

            return body;
        }
    }
}
