namespace NotificationApp.Logger;

/// <summary>
/// Log levels in ascending order: an entry is written when its level is at or above a listener's
/// level, so Critical (used by hpLog.Exception) always passes.
/// </summary>
public enum Level
{
    TraceIn,
    TraceOut,
    Verbose,
    Information,
    Warning,
    Error,
    Diag,
    SuccessAudit,
    FailureAudit,
    Critical,
}
