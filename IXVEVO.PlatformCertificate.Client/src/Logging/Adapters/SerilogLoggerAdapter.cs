using IXVEVO.PlatformCertificate.Logging.Abstractions;
using Serilog;

namespace IXVEVO.PlatformCertificate.Logging.Adapters
{
    /// <summary>
    /// The client's logger: hands each entry to a Serilog logger (the program writes it to the console).
    /// </summary>
    public sealed class SerilogLoggerAdapter : ILoggerAdapter
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new adapter over the given Serilog logger.
        /// </summary>
        /// <param name="logger">The Serilog logger that receives the entries.</param>
        public SerilogLoggerAdapter(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc/>
        public void Verbose(string messageTemplate, params object?[] propertyValues) => _logger.Verbose(messageTemplate, propertyValues);

        /// <inheritdoc/>
        public void Debug(string messageTemplate, params object?[] propertyValues) => _logger.Debug(messageTemplate, propertyValues);

        /// <inheritdoc/>
        public void Information(string messageTemplate, params object?[] propertyValues) => _logger.Information(messageTemplate, propertyValues);

        /// <inheritdoc/>
        public void Warning(string messageTemplate, params object?[] propertyValues) => _logger.Warning(messageTemplate, propertyValues);

        /// <inheritdoc/>
        public void Error(string messageTemplate, params object?[] propertyValues) => _logger.Error(messageTemplate, propertyValues);
    }
}
