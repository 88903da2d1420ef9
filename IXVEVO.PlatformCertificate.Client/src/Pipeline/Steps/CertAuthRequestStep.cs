using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Http.Services;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Tpm.Models;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using Newtonsoft.Json;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Steps
{
    /// <summary>
    /// Pipeline step 3 — Sends a TPM MakeCredential challenge to the Sure X cloud service via InvokeCertAuthAsync
    /// and deserializes the servers encrypted bundle response into <see cref="PipelineContext.EncryptedBundleData"/>.
    /// </summary>
    public class CertAuthRequestStep : IPipelineStep
    {
        private readonly ISureXHttpClient _httpClient;
        private readonly ILoggerAdapter _logger;

        public CertAuthRequestStep(
            ISureXHttpClient httpClient,
            ILoggerAdapter logger)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <inheritdoc/>
        public int Number => 3;

        /// <inheritdoc/>
        public string Name => "Certificate Auth Request";

        /// <summary>
        /// Step 3 — Sends a MakeCredential challenge to the server and stores the encrypted bundle in <paramref name="context"/>.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the step completed its work normally; <c>false</c> if the pipeline should stop.
        /// </returns>
        public async Task<bool> ExecuteAsync(PipelineContext context)
        {
            // Both values come from earlier steps: step 1 fills EkCertificate, and Nonce is
            // expected to be set before this step runs.
            if (context.EkCertificate == null || context.Nonce == null)
                throw HttpException.CertAuthRequestFailed(
                    "CertAuthRequestStep requires EkCertificate and Nonce from prior steps",
                    InternalErrorOpCodes.CertAuthRequestFailed);

            // ── Step 3a: Create authentication request ─────────────────────────
            var authPayload = context.TpmInterfaceService.CreateAuthRequestPayload(
                context.Nonce,
                context.EkIndex,
                context.EkCertificate) ?? throw TpmException.MakeCredentialFailed(
                    new InvalidOperationException("CreateAuthRequestPayload returned null"),
                    InternalErrorOpCodes.MakeCredentialFailed);

            // The payload is sent as JSON text; its shape is whatever the TPM service's payload
            // type serializes to.
            string requestPayload = JsonConvert.SerializeObject(authPayload);

            // ── Step 3b: Send Challenge payload to Sure X Cloud service ────────────
            _logger.Information("Sending certificate auth request to Sure X Cloud service");

            // The device Uuid from the context payload goes with the request alongside the
            // serialized challenge.
            var responseBody =
                await _httpClient.InvokeCertAuthAsync(requestPayload, context.Payload.Uuid) ?? throw HttpException.CertAuthResponseParseFailed(
                    "Cert-Auth request returned null response",
                    InternalErrorOpCodes.CertAuthResponseNoData);

            context.EncryptedBundleData = UnwrapCertAuthResponse(responseBody);

            // UnwrapCertAuthResponse throws or returns a non-empty bundle, so the throw below is
            // only a guard if that rule changes.
            if (context.EncryptedBundleData != null)
            {
                return true;
            }

            // ── Step 3c: Handle response failure or unexpected format ───────────────────────
            throw HttpException.CertAuthResponseParseFailed("Failed to parse certificate auth response from server",
                InternalErrorOpCodes.CertAuthResponseParseFailed);
        }

        /// <summary>
        /// Unwraps the Sure X cert-auth service response envelope and deserializes the inner bundle.
        /// <para>
        /// The service returns a JSON wrapper whose <c>body</c> field contains the serialized
        /// <see cref="EncryptedBundleDataPayload"/> as an escaped JSON string.
        /// </para>
        /// </summary>
        /// <param name="responseBody">Raw HTTP response body from the cert-auth service.</param>
        /// <returns>Parsed <see cref="EncryptedBundleDataPayload"/>.</returns>
        /// <exception cref="HttpException">
        /// Thrown when the response cannot be parsed or the inner bundle is empty.
        /// </exception>
        private EncryptedBundleDataPayload UnwrapCertAuthResponse(string responseBody)
        {
            // ── Step 3c-i: Unwrap the service envelope ─────────────────────────
            // The Sure X cert-auth service wraps the payload in a JSON object with a "body" field.
            Dictionary<string, object>? wrapper;
            try
            {
                // The wrapper values are untyped objects, so "body" may come back as a string or
                // as a parsed JSON token; ToString below covers both.
                wrapper = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseBody);
            }
            catch (JsonException ex)
            {
                throw HttpException.CertAuthResponseParseFailed(ex, InternalErrorOpCodes.CertAuthResponseParseFailed);
            }

            // A missing key, a null wrapper (for example a body of "null") and an empty value are
            // told apart by their own op codes.
            if (wrapper == null || !wrapper.ContainsKey("body"))
            {
                throw HttpException.CertAuthResponseParseFailed(
                    "Unexpected cert-auth response — missing 'body' field",
                    InternalErrorOpCodes.CertAuthInnerBodyMissing);
            }

            var innerBody = wrapper["body"]?.ToString();
            if (string.IsNullOrEmpty(innerBody))
            {
                throw HttpException.CertAuthResponseParseFailed(
                    "Cert-auth response 'body' field is null or empty",
                    InternalErrorOpCodes.CertAuthInnerBodyEmpty);
            }

            // ── Step 3c-ii: Deserialize the inner encrypted bundle ────────────
            _logger.Information(
                "CertAuth inner body length: {BodyLength} chars", innerBody.Length);
            EncryptedBundleDataPayload? encryptedBundleData;
            try
            {
                // The inner body is JSON in its own right, so it is parsed a second time. Example:
                // {"body":"{\"Status\":...}"} yields the escaped string, then the bundle.
                encryptedBundleData = JsonConvert.DeserializeObject<EncryptedBundleDataPayload>(innerBody);
            }
            catch (JsonException ex)
            {
                throw HttpException.CertAuthResponseParseFailed(ex,
                    InternalErrorOpCodes.CertAuthInnerBodyJsonMalformed);
            }

            // VerifyEmpty catches a bundle that parsed but holds no data; Status is logged to show
            // what the server reported.
            if (encryptedBundleData == null || encryptedBundleData.VerifyEmpty())
            {
                throw HttpException.CertAuthResponseParseFailed(
                    $"EncryptedBundleData is empty (Status: {encryptedBundleData?.Status})",
                    InternalErrorOpCodes.CertAuthInnerBodyData);
            }

            return encryptedBundleData;
        }
    }
}
