using System;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using IXVEVO.PlatformCertificate.Client.SUS.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Client.SUS;

/// <summary>
/// Handles reading and parsing SUS JSON payloads from stdin or file.
/// </summary>
public static class SusPayloadHandler
{
    /// <summary>
    /// Compared ordinally, so "4.0" must match exactly; "4" or "4.00" is rejected.
    /// </summary>
    private const string SupportedVersion = "4.0";
    private const string PlatCertDownloadAction = "DownloadAndInstall";

    /// <summary>
    /// Reads a SUS payload from a file path.
    /// </summary>
    /// <param name="filePath">The path to the payload file.</param>
    /// <param name="logger">Optional logger.</param>
    /// <returns>The raw JSON string.</returns>
    public static string ReadFromFile(
        string filePath,
        ILoggerAdapter? logger = null)
    {
        // A missing file throws here instead of returning an error, unlike Parse, which reports
        // problems through its tuple.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"SUS payload file not found: {filePath}", filePath);
        }

        logger?.Information("Reading payload from file: {FilePath}", filePath);
        return File.ReadAllText(filePath);
    }

    /// <summary>
    /// Reads a SUS payload from standard input.
    /// </summary>
    /// <param name="logger">Optional logger.</param>
    /// <returns>The raw JSON string.</returns>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static string ReadFromStdin(ILoggerAdapter? logger = null)
    {
        logger?.Information("Reading payload from stdin");
        using var reader = new StreamReader(Console.OpenStandardInput());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Parses and validates a SUS JSON string into a <see cref="SusPayload"/>.
    /// </summary>
    /// <param name="json">The raw JSON string.</param>
    /// <param name="logger">Optional logger.</param>
    /// <returns>A tuple of (payload, errorMessage, exception). Payload is null if validation fails.</returns>
    public static (SusPayload? Payload, string? Error, Exception? Exception) Parse(
        string? json,
        ILoggerAdapter? logger = null)
    {
        // Empty or whitespace-only input is reported before any JSON parsing is attempted.
        if (string.IsNullOrWhiteSpace(json))
        {
            return (null, "No input received", null);
        }

        SusPayload? payload;
        try
        {
            payload = JsonConvert.DeserializeObject<SusPayload>(json);
        }
        catch (JsonException ex)
        {
            return (null, $"Failed to parse JSON payload: {ex.GetInnermostMessage()}", ex);
        }

        // Deserializing the literal "null" yields a null object without throwing, so it needs its
        // own check.
        if (payload == null)
        {
            return (null, "Deserialized payload is null", null);
        }

        // An explicit null Version in the JSON overrides the empty default, hence the "(null)"
        // text in the message.
        if (!string.Equals(payload.Version, SupportedVersion, StringComparison.Ordinal))
        {
            var error = $"Unsupported payload version: received {payload.Version ?? "(null)"}, expected {SupportedVersion}";
            return (null, error, null);
        }

        if (payload.Commands == null || payload.Commands.Count == 0)
        {
            return (null, "Payload missing or empty Commands array", null);
        }

        // Only one command needs a matching action; the action name is compared without regard to
        // case.
        if (!payload.Commands.Any(cmd =>
            cmd.PlatCert != null &&
            cmd.PlatCert.Any(action => string.Equals(action, PlatCertDownloadAction, StringComparison.OrdinalIgnoreCase))))
        {
            return (null, "Payload does not contain a PlatCert DownloadAndInstall command", null);
        }

        logger?.Information("Payload validated successfully (version={Version})", payload.Version);
        return (payload, null, null);
    }
}
