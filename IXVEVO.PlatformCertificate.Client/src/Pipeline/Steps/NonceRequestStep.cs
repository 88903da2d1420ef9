using System;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Http.Services;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Steps
{
    /// <summary>
    /// Pipeline step 2 — Asks the Sure X cloud service for a nonce for the payload's UUID and stores it in
    /// <see cref="PipelineContext.Nonce"/>.
    /// </summary>
    public class NonceRequestStep : IPipelineStep
    {
        private readonly ISureXHttpClient _httpClient;
        private readonly ILoggerAdapter _logger;

        public NonceRequestStep(ISureXHttpClient httpClient, ILoggerAdapter logger)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <inheritdoc/>
        public int Number => 2;

        /// <inheritdoc/>
        public string Name => "Nonce Request";

        /// <summary>
        /// Step 2 — Requests the nonce and stores it in <paramref name="context"/>.
        /// </summary>
        /// <exception cref="HttpException">
        /// Thrown when the request fails or the reply is not <c>{"body":"{\"Nonce\":\"&lt;base64&gt;\"}"}</c>.
        /// </exception>
        public async Task<bool> ExecuteAsync(PipelineContext context)
        {
            _logger.Information("Requesting nonce from Sure X Cloud service");

            var responseBody = await _httpClient.InvokeNonceAsync(context.Payload.Uuid)
                ?? throw HttpException.NonceResponseParseFailed("Nonce request returned null response");

            // The reply wraps its JSON in a "body" string, as the cert-auth reply does.
            try
            {
                var innerBody = JObject.Parse(responseBody)["body"]?.ToString();
                var nonce = string.IsNullOrEmpty(innerBody) ? null : JObject.Parse(innerBody)["Nonce"]?.ToString();
                if (string.IsNullOrEmpty(nonce))
                {
                    throw HttpException.NonceResponseParseFailed("Nonce response carries no nonce");
                }

                context.Nonce = Convert.FromBase64String(nonce);
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException)
            {
                throw HttpException.NonceResponseParseFailed(ex);
            }

            _logger.Information("Nonce received ({NonceLength} bytes)", context.Nonce.Length);
            return true;
        }
    }
}
