namespace NotificationApp.Helper
{
    using System;
    using Microsoft.Win32;
    using System.IO;
    using System.Diagnostics;
    using System.Windows;
    using Logger;

    /// <summary>
    /// This class has properties regarding this app.
    /// </summary>
    public class AppHelper
    {
        /// <summary>
        /// This is the path of the CSM console executable.
        /// </summary>
        private static readonly string _CsmPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"IXVEVO\IXVEVO ProtectTools Security Manager\Bin\DigitalPersona.HPPT.Console.exe");

        /// <summary>
        /// This is the default file path of the Sure Run plugin.
        /// </summary>
        private static readonly string _SureRunPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"IXVEVO\IXVEVO Sure Run\hp.HPPT.VELLANEX.dll");

        /// <summary>
        /// This is the status of CSM is installed or not.
        /// </summary>
        public static bool CsmIsInstalled
        {
            // Only the file's presence is checked; File.Exists also returns false when the path
            // cannot be accessed.
            get { return File.Exists(_CsmPath); }
        }

        /// <summary>
        /// This is the status of Sure Run is installed or not.
        /// </summary>
        public static bool SureRunIsInstalled
        {
            get
            {
                try
                {
                    using var vellanexKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DigitalPersona\DPPT\Plugins\Console");
                    // OpenSubKey returns null when the key is absent, so GetValue then throws; the
                    // catch turns that case into "not installed" rather than checking for null
                    // here.
                    return !string.IsNullOrEmpty(vellanexKey.GetValue("Vellanex") as string);
                }
                catch
                {
                    // Any failure reading the registry, including a missing key or denied access,
                    // counts as Sure Run not being installed.
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts CSM's Sure Run Console
        /// </summary>
        public static void StartSureRunConsole()
        {
            try
            {
                // The -extension argument asks the console to open on the VELLANEX plugin's page
                // instead of its default view.
                Process.Start(_CsmPath, "-extension:VELLANEX.Console");
            }
            catch (Exception e)
            {
                // Start failures are logged and swallowed, so callers never see an exception from
                // this method.
                HpLogger.Log.Error("Failed to start CSM Sure Run Console: " + e.Message);
            }
        }
    }
}
