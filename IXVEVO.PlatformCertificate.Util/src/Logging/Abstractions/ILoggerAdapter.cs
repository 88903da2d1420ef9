namespace IXVEVO.PlatformCertificate.Logging.Abstractions
{
    /// <summary>
    /// The product's logger: Serilog-style calls with a message template and its property values.
    /// </summary>
    public interface ILoggerAdapter
    {
        /// <summary>Writes a verbose entry.</summary>
        void Verbose(string messageTemplate, params object?[] propertyValues);

        /// <summary>Writes a debug entry.</summary>
        void Debug(string messageTemplate, params object?[] propertyValues);

        /// <summary>Writes an information entry.</summary>
        void Information(string messageTemplate, params object?[] propertyValues);

        /// <summary>Writes a warning entry.</summary>
        void Warning(string messageTemplate, params object?[] propertyValues);

        /// <summary>Writes an error entry.</summary>
        void Error(string messageTemplate, params object?[] propertyValues);
    }
}
