using System;
using System.Collections.Generic;
using System.Linq;

using IXVEVO.PlatformCertificate.Registry;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Registry.Models;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;

namespace IXVEVO.PlatformCertificate.Client;

/// <summary>
/// Implements centralized status reporting.
/// Collects all ManAction IDs and Event info during execution, then writes
/// a single consolidated result via <see cref="Dispose"/> or an explicit <see cref="ReportSuccess"/> call.
/// </summary>
/// <remarks>
/// <para>Initialization writes an initial in-progress status to registry.</para>
/// <para>
/// All status writes are deferred until explicit reporting via <see cref="ReportSuccess"/> or <see cref="Dispose"/>.
/// </para>
/// <para>
/// Dispose is idempotent - it only writes status once even if called multiple times.
/// </para>
/// </remarks>
public sealed class StatusReporter : IDisposable
{
    private readonly IRegistryService _registryService;
    private readonly ILoggerAdapter _logger;
    private readonly string _version;

    /// <summary>
    /// ManActions are unique by Id; AddManAction drops a repeated Id and keeps the first extra info
    /// recorded for it.
    /// </summary>
    private readonly List<ManAction> _manActions = [];
    /// <summary>
    /// Each event is stored under a fresh braced uppercase GUID, so events are never merged or
    /// overwritten, even when identical.
    /// </summary>
    private readonly Dictionary<string, Event> _events = [];
    /// <summary>
    /// Once set, both ReportSuccess and Dispose return without writing, so the final status is
    /// written at most once.
    /// </summary>
    private bool _statusReported;

    public StatusReporter(IRegistryService registryService, ILoggerAdapter? logger = null)
    {
        _registryService = registryService ?? throw new ArgumentNullException(nameof(registryService));
        _logger = logger ?? NullLoggerAdapter.Instance;

        _version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

        // Write initial in-progress status
        WriteInProgressStatus();
    }

    /// <summary>
    /// Handles a known / expected operation exception by recording the appropriate ManAction.
    /// </summary>
    public void HandleManagementException(PlatCertException ex)
    {
        // The same error message goes to both the ManAction and the event so the two registry
        // records match.
        AddManAction(ex.ManagementId, ex.GetErrorMessage());
        AddEvent(Event.CreatePlatCertErrorInfo(ex.OpCode, ex.ErrorCode, ex.GetErrorMessage()));
    }

    /// <summary>
    /// Handles an unexpected exception by logging detailed error info and recording InternalError.
    /// </summary>
    public void HandleUnknownException(Exception ex)
    {
        var error = new ErrorInstance(
            ex,
            ErrorCatalog.GetCode(ErrorCodes.UnknownError));

        // Full details go only to the log; the registry receives just the error message.
        _logger.Error("{ErrorInstance}", error.ToString());

        AddManAction(PlatCertManagementId.InternalError, error.ErrorMessage);
        AddEvent(Event.CreatePlatCertErrorInfo(
            InternalErrorOpCodes.Unknown,
            (int)ErrorCodes.UnknownError,
            error.ErrorMessage));
    }

    /// <summary>
    /// Adds a ManAction to the collection. Ignores duplicate IDs.
    /// </summary>
    public void AddManAction(PlatCertManagementId id, string extraInfo = "")
    {
        // Linear scan; the list holds one entry per distinct Id, so it stays small.
        if (!_manActions.Any(a => a.Id == id))
        {
            _manActions.Add(new ManAction(id, extraInfo));
        }
    }

    /// <summary>
    /// Adds an event to the collection (will be written during Dispose).
    /// </summary>
    public void AddEvent(Event evt)
    {
        var eventGuid = Guid.NewGuid().ToString("B").ToUpperInvariant();
        _events[eventGuid] = evt;
    }

    /// <summary>
    /// Explicitly reports successful completion to the registry.
    /// Marks status as reported so Dispose won't double-write.
    /// </summary>
    public void ReportSuccess()
    {
        if (_statusReported)
        {
            return;
        }

        try
        {
            // Events are written before the status entry, and a failure in one event write is
            // logged without stopping the rest. Written events are dropped, so a Dispose after a
            // failed status write does not write them again.
            if (_events.Count > 0)
            {
                WriteEventRegValues();
                _events.Clear();
            }

            _registryService.WriteStatusEntry(_manActions.AsReadOnly());
            // Set only after the status write succeeds, so if it throws, Dispose still gets a
            // chance to write the status.
            _statusReported = true;
            _logger.Information("Status reported: SUCCESS");
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to write success status to registry: {ErrorMessage}", ex.GetInnermostMessage());
        }
    }

    /// <summary>
    /// Returns true if the collected ManActions contain Retry.
    /// </summary>
    public bool ShouldRetry()
    {
        return _manActions.Any(a => a.Id == PlatCertManagementId.Retry);
    }

    /// <summary>
    /// Returns the exit code based on collected ManActions.
    /// </summary>
    public int GetExitCode()
    {
        // Exit code 2 means Retry was recorded; every other outcome, including errors, exits with
        // 0.
        return ShouldRetry() ? 2 : 0;
    }

    /// <summary>
    /// Writes collected status and events to the registry.
    /// Called automatically when used within a using statement.
    /// Only writes once - subsequent calls are ignored.
    /// Safe to call without explicit ReportSuccess - writes fallback status if no explicit report was made.
    /// </summary>
    public void Dispose()
    {
        if (_statusReported)
        {
            return;
        }

        // Set before writing so a throwing write cannot be retried by a later Dispose call.
        _statusReported = true;

        try
        {
            // Write fallback status if nothing was explicitly reported
            if (_manActions.Count == 0)
            {
                _logger.Warning("Process terminated without reporting status - adding fallback InternalError");
                AddManAction(PlatCertManagementId.InternalError, "Process terminated without reporting status");
                AddEvent(Event.CreatePlatCertErrorInfo(
                    InternalErrorOpCodes.Unknown,
                    (int)ErrorCodes.UnknownError,
                    "Process terminated without reporting status"));
            }

            WriteEventRegValues();
            _registryService.WriteStatusEntry(_manActions.AsReadOnly());
            _logger.Information(
                "Status reported at Dispose: {ActionCount} action(s), {EventCount} event(s)",
                _manActions.Count,
                _events.Count);
        }
        catch (Exception ex)
        {
            // Logged, not thrown - Dispose should not throw
            _logger.Error("Failed to write status to registry at Dispose: {ErrorMessage}", ex.GetInnermostMessage());
        }
    }

    /// <summary>
    /// Each write is wrapped on its own so one bad event does not block the others or the status
    /// entry.
    /// </summary>
    private void WriteEventRegValues()
    {
        foreach (var kvp in _events)
        {
            try
            {
                _registryService.WriteEvent(kvp.Value, _version);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to write event to registry: {ErrorMessage}", ex.GetInnermostMessage());
            }
        }
    }

    private void WriteInProgressStatus()
    {
        try
        {
            _logger.Debug("Writing initial in-progress status to registry");
            _logger.Debug("Registry path will be: SOFTWARE\\IXVEVO\\Security Update Service\\Components\\PlatCert\\Status");
            
            // Write a status entry indicating processing is in progress
            _registryService.WriteStatusEntry(false, -1, "Platform certificate provisioning in progress");
            
            _logger.Information("Successfully wrote initial in-progress status to registry");
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to write in-progress status to registry: {ErrorMessage}", ex.GetInnermostMessage());
            // Don't throw - status reporting failure shouldn't block the main process
        }
    }
}
