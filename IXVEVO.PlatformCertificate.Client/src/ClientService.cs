using IXVEVO.PlatformCertificate.Client.Pipeline;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Client.Pipeline.Steps;
using IXVEVO.PlatformCertificate.Client.SUS;
using IXVEVO.PlatformCertificate.Client.SUS.Models;
using IXVEVO.PlatformCertificate.Http.Services;
using IXVEVO.PlatformCertificate.Logging;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Installer;
using IXVEVO.PlatformCertificate.Registry;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Registry.Services;
using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace IXVEVO.PlatformCertificate.Client
{
    /// <summary>
    /// Main service class for orchestrating the platform certificate download and installation workflow.
    /// </summary>
    /// <remarks>
    /// The ClientService runs the platform certificate flow:
    /// 1. Parse the SUS payload
    /// 2. Read API base URL from registry
    /// 3. Run the certificate pipeline (consistency check, nonce request, certificate request,
    ///    bundle decryption, validation and installation to the EFI partition)
    /// 4. Report the resulting status
    /// </remarks>
    public class ClientService : IDisposable
    {
        private readonly ITpmMethods _tpmMethod;
        private readonly SusPayload? _payload;
        private readonly string? _parseError;
        private readonly Exception? _parseException;
        private readonly IRegistryService _registryService;
        private ISureXHttpClient? _sureXHttpClient;
        private readonly IHpBiosSettings _hpBiosSettings;
        private readonly bool _ownsHttpClient;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        /// Initializes a new instance of the ClientService.
        /// </summary>
        /// <param name="json">The SUS payload as a JSON string</param>
        /// <param name="tpmMethods">The TPM methods interface for platform attestation</param>
        /// <param name="registryService">Optional registry service for Windows Registry access (for testing)</param>
        /// <param name="httpClient">Optional HTTP client for SureX server communication (for testing)</param>
        /// <param name="hpBiosSettings">Optional IXVEVO BIOS settings for retrieving configuration values (for testing)</param>
        /// <param name="logger">Optional logger adapter for logging</param>
        /// <exception cref="ArgumentNullException">Thrown when tpmMethods is null</exception>
        /// <remarks>
        /// Payload validation is performed at execution time (in RunAsync) to enable unit testing
        /// with invalid payloads. The HTTP client is lazily initialized if not provided.
        /// Logger defaults to NullLoggerAdapter if not provided.
        /// </remarks>
        public ClientService(string json, ITpmMethods tpmMethods,
            IRegistryService? registryService = null, ISureXHttpClient? httpClient = null,
            IHpBiosSettings? hpBiosSettings = null, ILoggerAdapter? logger = null)
        {
            _tpmMethod = tpmMethods ?? throw new ArgumentNullException(nameof(tpmMethods));
            // The logger must be assigned before the payload is parsed on the next line, because
            // the parser receives it. The fallback lets every later call skip null checks.
            _logger = logger ?? NullLoggerAdapter.Instance;
            (_payload, _parseError, _parseException) = SusPayloadHandler.Parse(json, _logger);
            _registryService = registryService ?? new RegistryService();
            // Ownership is fixed here, before any client exists: the client that
            // InitializeHttpClient creates later is disposed only because this flag is true. An
            // injected client is never disposed by this class.
            _ownsHttpClient = httpClient == null;
            _sureXHttpClient = httpClient;
            _hpBiosSettings = hpBiosSettings ?? new HpBiosSettings();
        }


        /// <summary>
        /// Executes the platform certificate download and install workflow asynchronously.
        /// </summary>
        /// <remarks>
        /// The workflow executes as a pipeline of steps:
        /// 1. ConsistencyCheckStep: Checks the platform configuration
        /// 2. NonceRequestStep: Requests nonce from server
        /// 3. CertAuthRequestStep: Requests the certificate bundle from the server
        /// 4. DecryptBundleStep: Decrypts the certificate bundle
        /// 5. ValidateCertStep: Validates the certificates
        /// 6. InstallToEfiStep: Installs the certificate bundle to the EFI partition
        /// </remarks>
        /// <exception cref="PlatCertException">Thrown when any step in the download/install process fails</exception>
        [ExcludeFromCodeCoverage]
        public async Task RunAsync()
        {
            // The using block disposes the reporter on every exit path, including each throw
            // below.
            using (var statusReporter = new StatusReporter(_registryService, _logger))
            {
                // Validate payload was parsed successfully
                if (_payload == null)
                {
                    string errorMsg = _parseError ?? "Payload parsing failed";
                    PayloadException ex = _parseException != null
                        ? PayloadException.ParsingFailed(errorMsg, _parseException)
                        : PayloadException.ParsingFailed(errorMsg);
                    // The status is recorded before throwing. This check comes before
                    // InitializeHttpClient, so a bad payload never causes a registry read.
                    statusReporter.HandleManagementException(ex);
                    throw ex;
                }

                // Initialize HTTP client lazily (after payload validation)
                InitializeHttpClient(statusReporter);

                // Create pipeline context with payload and TPM methods
                var context = new PipelineContext(_payload, _tpmMethod, _logger)
                {
                    FeatureByte = _hpBiosSettings.GetFeatureByte(),
                };

                // Build pipeline
                var pipeline = new PlatCertPipeline(_logger)
                    .AddStep(new ConsistencyCheckStep(_logger, _hpBiosSettings))
                    .AddStep(new NonceRequestStep(_sureXHttpClient, _logger))
                    .AddStep(new CertAuthRequestStep(_sureXHttpClient, _logger))
                    .AddStep(new DecryptBundleStep(_logger))
                    .AddStep(new ValidateCertStep(_logger))
                    .AddStep(new InstallToEfiStep(_logger));

                // Only pipeline execution is guarded here. Payload and registry failures above
                // have already been reported before they throw.
                try
                {
                    // Execute pipeline
                    _logger.Information("Executing platform certificate pipeline");
                    await pipeline.ExecuteAsync(context);
                }
                catch (PlatCertException platEx)
                {
                    // Rethrown with a bare throw so the original stack trace survives. The status
                    // is recorded once here and not wrapped again.
                    statusReporter.HandleManagementException(platEx);
                    throw;
                }
                catch (Exception unexpectedEx)
                {
                    // Any other exception is recorded as unknown, then wrapped as ServiceFailure
                    // with the original kept as the inner exception. It carries ERROR_CODE_NA and
                    // PlatCertManagementId.None because no step-specific code applies.
                    statusReporter.HandleUnknownException(unexpectedEx);
                    var errorInstance = new ErrorInstance(unexpectedEx, ErrorCatalog.GetCode(ErrorCodes.ServiceFailure));
                    throw new PlatCertException(
                        (int)ErrorCodes.ServiceFailure,
                        errorInstance.ToString(),
                        unexpectedEx)
                    {
                        OpCode = InternalErrorOpCodes.ERROR_CODE_NA,
                        ManagementId = PlatCertManagementId.None,
                    };
                }

                // Success is reported only when every step has completed without throwing.
                _logger.Information("Platform certificate download and install completed successfully");
                statusReporter.ReportSuccess();
            }
        }

        /// <summary>
        /// Initializes the HTTP client by reading the API base URL from the registry.
        /// </summary>
        /// <exception cref="PlatCertException">Thrown when registry validation fails</exception>
        /// <remarks>
        /// Reads ApiBaseUrl via IRegistryService.
        /// </remarks>
        private void InitializeHttpClient(StatusReporter statusReporter)
        {
            // Skip if HTTP client was provided via dependency injection (for testing)
            if (_sureXHttpClient != null)
            {
                // An injected client is used as given, and the registry is not read.
                return;
            }

            string apiBaseUrl;
            try
            {
                // Read API base URL from registry
                _logger.Debug("Reading API base URL from registry");
                // The created client is stored in the field, so a later RunAsync on the same
                // instance skips this read and reuses that client.
                apiBaseUrl = _registryService.GetApiBaseUrl();
                _logger.Debug("API base URL retrieved: {ApiBaseUrl}", apiBaseUrl);
            }
            catch (Exception ex)
            {
                // A failure of any exception type is converted to RegistryReadFailed. The
                // underlying message is kept in the text and the exception as the inner one, and
                // it is reported before rethrowing.
                PlatCertException regEx = PlatCertException.RegistryReadFailed(
                    $"Failed to read API URL from registry: {ex.Message}", ex);
                statusReporter.HandleManagementException(regEx);
                throw regEx;
            }

            // Initialize HTTP client with the base URL read from registry
            _sureXHttpClient = new SureXHttpClient(apiBaseUrl, _logger);
        }

        /// <summary>
        /// Disposes of resources used by the ClientService.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of resources used by the ClientService.
        /// </summary>
        /// <param name="disposing">True to dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // If RunAsync never ran, or failed before the client was created, the field is still
            // null and nothing is disposed. With disposing false this method does nothing.
            if (disposing && _ownsHttpClient)
            {
                // Only dispose HttpClient if we created it (not if it was provided for testing)
                _sureXHttpClient?.Dispose();
            }
        }
    }
}
