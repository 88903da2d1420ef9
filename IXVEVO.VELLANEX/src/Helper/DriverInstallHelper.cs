/*
 * Adds and removes driver packages. Installing and deleting packages goes through pnputil command
 * lines built by PnpUtilHelper, and removing a driver from devices goes through DiUninstallDriver.
 * Each result is an int in which 0 means success.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO.Compression;
using IXVEVO.SureRun.DataAccess;
using IXVEVO.VELLANEX.Logger;

namespace IXVEVO.VELLANEX.Helper
{ 
    class DriverInstallHelper
    {
        public static int Install(string infPath)
        {
            return InstallPackage(infPath);
        }

        /// <summary>
        /// First deletes every package whose INF in the driver folder contains publicName. Then, if
        /// infPath is given, it removes that driver from its devices, and only the second step's
        /// code is returned.
        /// </summary>
        public static int Uninstall(string infPath, string publicName)
        {
            int hr = UninstallPackagesContaining(publicName);
            if (!string.IsNullOrEmpty(infPath))
            {
                hr = RemoveDriverFromDevice(infPath);
            }
            return hr;
        }

        public static int InstallPackage(string infName)
        {
            // The INF name is quoted so that a path with spaces stays one argument.
            return (int)PnpUtilHelper.Invoke(PnpUtilHelper.Commands.AddDriver + " \"" + infName + "\" " + PnpUtilHelper.Options.Add.Install);
        }

        public static int UninstallPackage(string infName)
        {
            return (int)PnpUtilHelper.Invoke(PnpUtilHelper.Commands.DeleteDriver + " \"" + infName + "\" " + PnpUtilHelper.Options.Delete.Uninstall + " " + PnpUtilHelper.Options.Delete.Force);
        }

        /// <summary>
        /// Returns the last non-zero pnputil result, or 0 when every delete succeeded or no INF
        /// contained the word.
        /// </summary>
        public static int UninstallPackagesContaining(string searchWord)
        {
            int hr = 0;
            var infFiles = FileHelper.GetFilesContaining(Global.DriverInfFolder, "*.inf", searchWord, Global.DriverInfMaxSearchLength, false, true);
            foreach(var file in infFiles)
            {
                // pnputil receives only the file name of each matching INF.
                var result = UninstallPackage(Path.GetFileName(file));
                if (result != 0)
                {
                    hr = result;
                }
            }
            return hr;
        }

        public static int RemoveDriverFromDevice(string infPath)
        {
            // A failure returns the Win32 error code; success returns 0.
            if (!NativeMethods.DiUninstallDriver(IntPtr.Zero, infPath, NativeMethods.DIURFLAG.NONE, IntPtr.Zero))
            {
                var hr = Marshal.GetLastWin32Error();
                HpLogger.Log.Verbose($"DiUninstallDriver() failed, lasterr={hr}");
                return hr;
            }
            else
            {
                HpLogger.Log.Verbose($"DiUninstallDriver() succeeded.");
            }
            return 0;
        }
    }
}
