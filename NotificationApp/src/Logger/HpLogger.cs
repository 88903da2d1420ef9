/*
 * Sets up one shared logger for the process. The static constructor runs once, before the first
 * use of Log. It creates an hpLog with a single file listener and then writes a banner with the
 * executing assembly's location, version, file version and last write time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;

namespace NotificationApp.Logger;

internal static class HpLogger
{
    /// <summary>
    /// Order matters here: InitializeLogging must assign Log before LogStartupInfo calls
    /// Log.Verbose, or the banner would hit a null reference.
    /// </summary>
    static HpLogger()
    {
        InitializeLogging();
        LogStartupInfo();
    }

    public static hpLog Log { get; private set; }

    private static void InitializeLogging()
    {
        Log = new hpLog();
        Log.Listeners.Add(new LogListenerFile(Level.Information, "IXVEVO Sure Run", "MinLogLevel", GetLogName(), "MaxLogSize"));
    }

    /// <summary>
    /// The name is the fixed base, a dash, the assembly file name without directory or extension,
    /// and ".log"; for Notify.dll that gives base-Notify.log. If the lookup throws, the dash part
    /// is left out.
    /// </summary>
    private static string GetLogName()
    {
        string logName = "HPSureRun";

        try
        {
            string fileName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileName;
            fileName = Path.GetFileNameWithoutExtension(fileName);

            logName += "-" + fileName;
        }
        catch
        {
            // We don't want to break functionality or logging if file version is unavailable.
        }

        logName += ".log";
        return logName;
    }

    private static void LogStartupInfo()
    {
        StringBuilder sb = new StringBuilder();
        Assembly assembly = Assembly.GetExecutingAssembly();

        sb.AppendLine("---------------------------------------------------------------------------------------------------");
        sb.AppendLine("Assembly Location  : " + assembly.Location);
        sb.AppendLine(string.Format("Assembly Version   : {0}", assembly.GetName().Version));

        // These placeholders stay in the banner when Location is null.
        string strFileVersion = "Unavaiable";
        string strFileTimestamp = "Unavaiable";
        if (assembly.Location != null)
        {
            strFileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            strFileTimestamp = new FileInfo(assembly.Location).LastWriteTime.ToString(CultureInfo.InvariantCulture);
        }
        sb.AppendLine("File Version       : " + strFileVersion);
        sb.AppendLine("Assembly Timestamp : " + strFileTimestamp);
        sb.AppendLine("---------------------------------------------------------------------------------------------------");
        Log.Verbose(sb.ToString());
        Log.Verbose("NOT FOR RELEASE - DISABLE BEFORE SHIPPING");
    }
}
