using IXVEVO.PlatformCertificate.Logging.Abstractions;

namespace IXVEVO.PlatformCertificate.Logging.Adapters
{
    /// <summary>
    /// A logger that drops every entry; used wherever no logger is given.
    /// </summary>
    public sealed class NullLoggerAdapter : ILoggerAdapter
    {
        /// <summary>
        /// The shared instance.
        /// </summary>
        public static NullLoggerAdapter Instance { get; } = new NullLoggerAdapter();

        private NullLoggerAdapter()
        {
        }

        /// <inheritdoc/>
        public void Verbose(string messageTemplate, params object?[] propertyValues) { }

        /// <inheritdoc/>
        public void Debug(string messageTemplate, params object?[] propertyValues) { }

        /// <inheritdoc/>
        public void Information(string messageTemplate, params object?[] propertyValues) { }

        /// <inheritdoc/>
        public void Warning(string messageTemplate, params object?[] propertyValues) { }

        /// <inheritdoc/>
        public void Error(string messageTemplate, params object?[] propertyValues) { }
    }
}
