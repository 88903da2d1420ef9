using System;
using System.IO;
using Microsoft.Win32;

namespace NotificationApp.Logger;

/// <summary>
/// Writes entries to %appdata%\hpqlog\&lt;logFileName&gt;. The values named minLevelValue (a level name
/// or number) and maxSizeValue (bytes) under HKLM\SOFTWARE\IXVEVO\&lt;productKey&gt; override the
/// threshold and the size cap; a file past the cap is moved to &lt;logFileName&gt;.old.
/// </summary>
public class LogListenerFile : LogListener
{
    private readonly string _path;
    private readonly long _maxSize = 5 * 1024 * 1024;

    /// <summary>
    /// Reads the registry overrides once and creates the log folder.
    /// </summary>
    public LogListenerFile(Level defaultLevel, string productKey, string minLevelValue, string logFileName, string maxSizeValue)
    {
        Level = defaultLevel;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IXVEVO\" + productKey))
        {
            if (key != null)
            {
                if (Enum.TryParse(Convert.ToString(key.GetValue(minLevelValue)), true, out Level level))
                {
                    Level = level;
                }

                if (long.TryParse(Convert.ToString(key.GetValue(maxSizeValue)), out long maxSize))
                {
                    _maxSize = maxSize;
                }
            }
        }

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hpqlog");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, logFileName);
    }

    /// <summary>
    /// Appends one line: time, level, thread id, caller and message.
    /// </summary>
    public override void WriteLine(Level level, DateTime timestamp, int threadId, string caller, string message)
    {
        try
        {
            var file = new FileInfo(_path);
            if (file.Exists && file.Length >= _maxSize)
            {
                File.Delete(_path + ".old");
                File.Move(_path, _path + ".old");
            }

            File.AppendAllText(_path, $"{timestamp:yyyy-MM-dd HH:mm:ss.fff} {level} [{threadId}] {caller} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // A log file another process holds must not throw into the caller being logged.
        }
    }
}
