/*
 * Brackets DISM API work: Initialize starts DISM and opens a session, Shutdown closes a session
 * and stops DISM, and GetLastErrMsg supplies DISM's last error text for the exceptions and log
 * lines of both.
 */
using System;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.PersistDriver;
using IXVEVO.SureRun.DataAccess;

namespace IXVEVO.VELLANEX.Helper
{
    internal static class DismHelper
    {
        /// <summary>
        /// Throws with DISM's last error message on failure, after shutting DISM down again if the
        /// session could not be opened. A returned session must later be passed to Shutdown.
        /// </summary>
        internal static IntPtr Initialize()
        {
            HpLogger.Log.TraceIn();
            int hr = NativeMethods.DismInitialize(NativeMethods.DismLogLevel.LogErrorsWarningsInfo, null, null);
            // 0 (S_OK) and 1 (S_FALSE) both count as success; any other HRESULT throws.
            if (hr != 0 && hr != 1)
            {
                var lastErrMsg = GetLastErrMsg();
                throw new Exception($"DismInitialize returned {hr:X}h \"{lastErrMsg}\"");
            }
            
            IntPtr dismSession = IntPtr.Zero;
            // The image path is the DISM API's online-image value, which points the session at the
            // running operating system rather than at an offline image.
            hr = NativeMethods.DismOpenSession("DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}", null, null, out dismSession);
            if (hr != 0)
            {
                var lastErrMsg = GetLastErrMsg();
                NativeMethods.DismShutdown();
                throw new Exception($"DismOpenSession returned {hr:X}h \"{lastErrMsg}\"");
            }
            HpLogger.Log.TraceOut();
            return dismSession;
        }

        /// <summary>
        /// Failures are only logged, and DismShutdown runs even when closing the session fails.
        /// </summary>
        internal static void Shutdown(IntPtr dismSession)
        {
            HpLogger.Log.TraceIn();
            int hr = NativeMethods.DismCloseSession(dismSession);
            if (hr != 0)
            {
                var lastErrMsg = GetLastErrMsg();
                HpLogger.Log.Verbose($"ERROR: DismCloseSession returned {hr:X}h \"{lastErrMsg}\"");
            }

            hr = NativeMethods.DismShutdown();
            if (hr != 0)
            {
                var lastErrMsg = GetLastErrMsg();
                HpLogger.Log.Verbose($"ERROR: DismShutdown returned {hr:X}h \"{lastErrMsg}\"");
            }
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Returns null when DISM has no message, the query fails, or the text is empty. The
        /// DISM-owned string is released with DismDelete even if reading it throws.
        /// </summary>
        internal static string GetLastErrMsg()
        {
            IntPtr strPtr = IntPtr.Zero;
            string msg = null;

            int hr = NativeMethods.DismGetLastErrorMessage(out strPtr);
            if (hr == 0)
            {
                try
                {
                    string str = (string)strPtr.ToStructure<NativeMethods.DismString>();
                    if (!string.IsNullOrEmpty(str))
                    {
                        msg = str.Trim();
                    }
                }
                finally
                {
                    NativeMethods.DismDelete(strPtr);
                }
            }
            return msg;
        }
    }
}
