using System;

namespace NotificationApp.Logger;

/// <summary>
/// A destination for hpLog entries; hpLog hands it only entries at or above its Level, one at a time.
/// </summary>
public abstract class LogListener
{
    /// <summary>
    /// The lowest level this listener takes.
    /// </summary>
    public Level Level { get; protected set; }

    /// <summary>
    /// Writes one entry.
    /// </summary>
    public abstract void WriteLine(Level level, DateTime timestamp, int threadId, string caller, string message);
}
