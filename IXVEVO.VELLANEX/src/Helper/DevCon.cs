/*
 * Wraps SetupAPI and newdev calls to add, update and remove devices and driver packages, returning
 * the EXIT_* codes. Install reads the class from an INF, creates a device element with a generated
 * ID, sets its hardware ID and registers it, then hands off to Update, which installs the INF's
 * driver on matching devices. Remove passes its arguments to EnumerateDevices, which builds a
 * device set from class, wildcard and instance-ID patterns and calls RemoveCallback for each
 * match. The callback records counts and a reboot flag in a GenericContext passed by reference,
 * which Remove turns into its exit code. DPDelete deletes an installed OEM driver package.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using IXVEVO.VELLANEX.Logger;
namespace IXVEVO.VELLANEX.Helper
{
    public static class DevCon
    {
        /// <summary>
        /// Status texts that Remove places in the GenericContext; RemoveCallback writes one of them
        /// to the trace log for each device.
        /// </summary>
        private static class STATUS
        {
            public static string ENABLED = "Enabled";
            public static string ENABLED_REBOOT = "Enabled on reboot";
            public static string ENABLE_FAILED = "Enable failed";
            public static string DISABLED = "Disabled";
            public static string DISABLED_REBOOT = "Disabled on reboot";
            public static string DISABLE_FAILED = "Disable failed";
            public static string RESTARTED = "Restarted";
            public static string REQUIRES_REBOOT = "Requires reboot";
            public static string RESTART_FAILED = "Restart failed";
            public static string REMOVED = "Removed";
            public static string REMOVED_REBOOT = "Removed on reboot";
            public static string REMOVE_FAILED = "Remove failed";
        }
        /// <summary>
        /// DEVCON_FLAG_FORCE is tested only by DPDelete, where it requests a forced delete.
        /// </summary>
        public static int DEVCON_FLAG_NONE = 0x00000000;
        public static int DEVCON_FLAG_FORCE = 0x00000001;
        /// <summary>
        /// Exit codes returned by the public methods; a callback returns EXIT_OK to keep the
        /// enumeration going.
        /// </summary>
        public static uint EXIT_OK = 0;
        public static uint EXIT_REBOOT = 1;
        public static uint EXIT_FAIL = 2;
        public static uint EXIT_USAGE = 3;
        public static uint EXIT_NOACTION = 4;

        /// <summary>
        /// Argument prefixes read by GetIdType and EnumerateDevices: '@' marks a device instance
        /// ID, '=' a setup class name, '*' a wildcard or, standing alone, all devices, and a
        /// leading quote makes the rest literal.
        /// </summary>
        public static char INSTANCEID_PREFIX_CHAR = '@';
        public static char CLASS_PREFIX_CHAR = '=';
        public static char WILD_CHAR = '*';
        public static char QUOTE_PREFIX_CHAR = '\'';

        /// <summary>
        /// Compared in DPDelete against the last Win32 error after that error is reinterpreted as
        /// unsigned.
        /// </summary>
        private const long ERROR_INF_IN_USE_BY_DEVICES = 0xE000023D;
        private const long ERROR_NOT_AN_INSTALLED_OEM_INF = 0xE000023C;

        /// <summary>
        /// One parsed ID argument. String_ has the '@' and quote prefixes removed; Wild is non-null
        /// when a '*' follows the first character, and only its null-ness is read; InstanceId marks
        /// a device instance ID rather than a hardware or compatible ID.
        /// </summary>
        private struct IdEntry
        {
            public string String_;
            public string Wild;
            public bool InstanceId;
        }

        /// <summary>
        /// Every early return still runs the finally block, so each call is traced. EXIT_USAGE
        /// means an empty argument, EXIT_FAIL means a step before Update failed, and otherwise
        /// Update's code is returned.
        /// </summary>
        public static uint Install(int Flags, string INFfile, string HardwareID)
        {
            HpLogger.Log.TraceIn(string.Format("Flags:{0} , INFfile:{1} , HardwareID:{2}", Flags, INFfile, HardwareID));
            uint ExitStatus = EXIT_FAIL;

            // Stays INVALID_HANDLE_VALUE until a set is created, which the cleanup check below
            // relies on.
            IntPtr DeviceInfoSet = NativeMethods.INVALID_HANDLE_VALUE_PTR;
            NativeMethods.SP_DEVINFO_DATA DeviceInfoData = new NativeMethods.SP_DEVINFO_DATA();
            Guid ClassGUID = Guid.Empty;
            StringBuilder ClassName = new StringBuilder(Convert.ToInt32(NativeMethods.MAX_CLASS_NAME_LEN));
            string FullInfFileName = string.Empty;
            string InfFileName = string.Empty;
            string InfFilePart = string.Empty;
            string FullHardwareID = string.Empty;

            try
            {
                string Inf = INFfile;
                if (string.IsNullOrEmpty(Inf))
                {
                    return EXIT_USAGE;
                }
                string Hw = HardwareID;
                if (string.IsNullOrEmpty(Hw))
                {
                    return EXIT_USAGE;
                }
                if (GetFullPathName(Inf, out InfFileName, out InfFilePart) == false)
                {
                    return EXIT_FAIL;
                }
                FullHardwareID = string.Copy(Hw);

                uint RequiredSize = 0;
                // Reads the setup class GUID and name declared in the INF; they decide which class
                // the new device element joins.
                if (NativeMethods.SetupDiGetINFClass(InfFileName, out ClassGUID, ClassName, NativeMethods.MAX_CLASS_NAME_LEN, out RequiredSize) == true)
                {
                    DeviceInfoSet = NativeMethods.SetupDiCreateDeviceInfoListExW(ref ClassGUID, IntPtr.Zero, null, IntPtr.Zero);
                    if (DeviceInfoSet != NativeMethods.INVALID_HANDLE_VALUE_PTR)
                    {
                        // SetupAPI requires cbSize to hold the structure size before the structure
                        // is passed in.
                        DeviceInfoData.cbSize = Convert.ToUInt32(Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA)));
                        // DICD_GENERATE_ID makes SetupAPI build the instance ID from the class
                        // name, so the name passed need not be a unique instance ID.
                        if (NativeMethods.SetupDiCreateDeviceInfo(DeviceInfoSet, ClassName.ToString(), ref ClassGUID, null, IntPtr.Zero, NativeMethods.DICD_GENERATE_ID, ref DeviceInfoData) == true)
                        {
                            // The hardware ID is a multi-string: the ID, its null and the list's
                            // closing null.
                            IntPtr HardwareIdBufferPtr = Marshal.StringToHGlobalUni(FullHardwareID + "\0");
                            // The byte count of the UTF-16 text with both nulls, e.g. "ROOT\ABC" is
                            // 8 characters plus 2, so 20 bytes.
                            uint SizeInBytes = Convert.ToUInt32(Encoding.Unicode.GetByteCount(FullHardwareID + "\0\0"));
                            bool HardwareIdSet = NativeMethods.SetupDiSetDeviceRegistryProperty(DeviceInfoSet, ref DeviceInfoData, NativeMethods.SPDRP_HARDWAREID, HardwareIdBufferPtr, SizeInBytes);
                            // The buffer is freed right after the call, before its result is
                            // checked, so no path leaves it allocated.
                            Marshal.FreeHGlobal(HardwareIdBufferPtr);
                            if (HardwareIdSet == true)
                            {
                                // DIF_REGISTERDEVICE turns the element into a registered device
                                // node, so Update then has a device carrying the hardware ID to
                                // install a driver on.
                                if (NativeMethods.SetupDiCallClassInstaller(NativeMethods.DIF_REGISTERDEVICE, DeviceInfoSet, ref DeviceInfoData) == true)
                                {
                                    HpLogger.Log.Information("Device node created.Install is complete when drivers are installed...", LogEventID.HP_Setup_Success);
                                    ExitStatus = Update(INFfile, HardwareID);
                                }
                            }
                        }
                    }
                }
                // Runs after success and after a failed step alike.
                if (DeviceInfoSet != NativeMethods.INVALID_HANDLE_VALUE_PTR)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(DeviceInfoSet);
                }
            }
            finally
            {
                HpLogger.Log.TraceOut(INFfile+", "+HardwareID+ " install result : "+ExitStatus);
            }
            return ExitStatus;
        }

        /// <summary>
        /// Installs the INF's driver on every present device whose hardware ID matches. A failed
        /// UpdateDriverForPlugAndPlayDevices is logged and returns EXIT_FAIL.
        /// </summary>
        public static uint Update(string INFfile, string HardwareID)
        {
            HpLogger.Log.TraceIn("INFfile:" + INFfile +" , HardwareID:"+HardwareID);
            uint ExitStatus = EXIT_FAIL;
            bool RebootRequired = false;
            string HardwareId = null;
            string InfFile = null;
            uint InstallFlags = 0;
            string ExpandedInfPath = string.Empty;
            string ExpandedInfName = string.Empty;

            try
            {
                InfFile = INFfile;
                if (string.IsNullOrEmpty(InfFile))
                {
                    return EXIT_USAGE;
                }
                HardwareId = HardwareID;
                if (string.IsNullOrEmpty(HardwareId))
                {
                    return EXIT_USAGE;
                }
                if (GetFullPathName(InfFile, out ExpandedInfPath, out ExpandedInfName) == false)
                {
                    return EXIT_FAIL;
                }
                
                // A result of -1 is taken to mean the INF cannot be found or read, and ends with
                // EXIT_FAIL before the driver call.
                if (Convert.ToInt64(NativeMethods.GetFileAttributes(ExpandedInfPath)) == -1)
                {
                    return EXIT_FAIL;
                }

                InfFile = ExpandedInfPath;
                // INSTALLFLAG_FORCE installs this INF's driver even when a device already has a
                // driver that ranks as an equal or better match.
                InstallFlags |= NativeMethods.INSTALLFLAG_FORCE;
                HpLogger.Log.Verbose("Updating drivers for " + HardwareId + " from " + InfFile + ".");
                // With no parent window, the call installs on the present devices whose hardware
                // ID matches and sets RebootRequired when the change needs a restart.
                if (NativeMethods.UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HardwareId,
                       InfFile, InstallFlags, ref RebootRequired) == false)
                {
                    HpLogger.Log.Verbose("UpdateDriverForPlugAndPlayDevice failed with error code: " + string.Format("{0}.", Marshal.GetLastWin32Error() ), LogEventID.VELLANEX_DEFAULT);
                    return EXIT_FAIL;
                }
                else
                {
                    HpLogger.Log.Information("Drivers installed successfully.", LogEventID.HP_Setup_Success);
                }
                ExitStatus = RebootRequired ? EXIT_REBOOT : EXIT_OK;
            }
            catch (Exception ex)
            {
                // An exception is logged and leaves ExitStatus at EXIT_FAIL.
                HpLogger.Log.Error(ex.Message, LogEventID.HP_Setup_Success);
            }
            finally
            {
                HpLogger.Log.TraceOut(INFfile + ", " + HardwareID + " update result : " + ExitStatus);
            }
            return ExitStatus;
        }

        /// <summary>
        /// argv uses EnumerateDevices' pattern syntax, e.g. {"=Net", "PCI\VEN_8086*"}. Returns
        /// EXIT_NOACTION when no device was removed, EXIT_REBOOT when any removed device needs a
        /// restart, and the enumeration's own code when it failed.
        /// </summary>
        public static uint Remove(string[] argv)
        {
            HpLogger.Log.TraceIn();
            GenericContext Context;
            uint ExitStatus = EXIT_FAIL;

            // Every field of the local struct must be assigned before it can be passed by ref,
            // which is why control is set; the counts RemoveCallback writes through that ref are
            // read below.
            Context.reboot = false;
            Context.count = 0;
            Context.control = 0;
            Context.strReboot = STATUS.REMOVED_REBOOT;
            Context.strSuccess = STATUS.REMOVED;
            Context.strFail = STATUS.REMOVE_FAILED;

            // A null machine means the local computer; DIGCF_PRESENT limits the set to devices
            // currently present.
            ExitStatus = EnumerateDevices(null, Convert.ToInt32(NativeMethods.DIGCF_PRESENT), argv, RemoveCallback, ref Context);

            // Example: three devices removed and one reporting DI_NEEDREBOOT gives count 3 and
            // reboot true, so the result is EXIT_REBOOT.
            if (ExitStatus == EXIT_OK)
            {
                if (Context.count == 0)
                {
                    HpLogger.Log.Information("No devices were removed.", LogEventID.HP_Setup_Success);
                    ExitStatus = EXIT_NOACTION;
                }
                else if (!Context.reboot)
                {
                    HpLogger.Log.Information(string.Format("{0} device(s) were removed.", Context.count), LogEventID.HP_Setup_Success);
                }
                else
                {
                    HpLogger.Log.Information(string.Format("The {0} device(s) are ready to be removed. ", Context.count) + "To remove the devices, reboot the system.", LogEventID.HP_Setup_Success);
                    ExitStatus = EXIT_REBOOT;
                }
            }
            HpLogger.Log.TraceOut(string.Join(" ", argv) + "' remove result : "+ExitStatus);
            return ExitStatus;
        }

        /// <summary>
        /// inf may be a published name such as oem5.inf or a path, and DEVCON_FLAG_FORCE in Flags
        /// asks for a forced delete. Returns EXIT_OK on success and EXIT_FAIL otherwise.
        /// </summary>
        public static uint DPDelete(int Flags, string inf)
        {
            HpLogger.Log.TraceIn(string.Format("Flags:{0} , inf:{1}",Flags,inf));
            uint ExitStatus = EXIT_FAIL;

            string InfPart, FullPath;
            bool Found = true;
            // The pattern is case-sensitive and \d* allows no digits, so "oem12.inf" and "oem.inf"
            // are used as given, while "OEM12.INF" goes through the path branch.
            if (Regex.IsMatch(inf, @"^oem\d*\.inf$"))
            {
                FullPath = inf;
            }
            else if (!GetFullPathName(inf, out InfPart, out FullPath) || string.IsNullOrEmpty(FullPath))
            {
                // Reached when the path cannot be resolved or ends in no file name, e.g.
                // "C:\drv\". Otherwise FullPath holds GetFullPathName's last out value, the bare
                // file name, so "C:\drv\oem5.inf" becomes "oem5.inf".
                Found = false;
            }

            if (Found)
            {
                NativeMethods.SetupUOInfFlags UninstallFlags = ((Flags & DEVCON_FLAG_FORCE) != 0) ? NativeMethods.SetupUOInfFlags.SUOI_FORCEDELETE : default(NativeMethods.SetupUOInfFlags);
                if (NativeMethods.SetupUninstallOEMInf(FullPath, UninstallFlags, IntPtr.Zero) == false)
                {
                    // GetLastWin32Error returns an int, so these codes arrive negative; the
                    // unchecked cast to uint restores 0xE000023D before widening to long, so it
                    // can equal the long constants.
                    Int64 LastErr = Convert.ToInt64(unchecked((uint)Marshal.GetLastWin32Error()));
                    if (LastErr == ERROR_INF_IN_USE_BY_DEVICES)
                    {
                        HpLogger.Log.Error("Deleting the specified driver package from the machine failed because it is in use by a device.", LogEventID.HP_Setup_Success);
                    }
                    else if (LastErr == ERROR_NOT_AN_INSTALLED_OEM_INF)
                    {
                        HpLogger.Log.Error("Deleting the specified driver package from the machine failed because it is not an third-party package.", LogEventID.HP_Setup_Success);
                    }
                    else
                    {
                        HpLogger.Log.Error("Deleting the specified driver package from the machine failed.", LogEventID.HP_Setup_Success);
                    }
                }
                else
                {
                    HpLogger.Log.Information("Driver package deleted.", LogEventID.HP_Setup_Success);
                    ExitStatus = EXIT_OK;
                }
            }
            HpLogger.Log.TraceOut(string.Format("'{0}' delete result : {1}",FullPath,ExitStatus));
            return ExitStatus;
        }

        /// <summary>
        /// Called once per matched device. EXIT_OK continues the enumeration; any other value stops
        /// it and becomes EnumerateDevices' result.
        /// </summary>
        private delegate uint CallbackFunc(IntPtr Devs, ref NativeMethods.SP_DEVINFO_DATA DevInfo, uint Index, ref GenericContext Context);
        /// <summary>
        /// State passed by ref through EnumerateDevices into the callback: the number of devices
        /// handled, whether any needs a reboot, and the status texts to log.
        /// </summary>
        private struct GenericContext
        {
            public uint count;
            public uint control;
            public bool reboot;
            public string strSuccess;
            public string strReboot;
            public string strFail;
        }

        /// <summary>
        /// An optional first "=Class" argument restricts the set to that setup class. After it, a
        /// lone "*" selects every device, and each further argument is an ID pattern parsed by
        /// GetIdType. A device reaches the callback when any pattern matches it, and always under
        /// "*" or when no patterns follow. Returns EXIT_USAGE on an empty argv, EXIT_FAIL when the
        /// set cannot be built or queried, and otherwise EXIT_OK or the first non-OK callback
        /// result.
        /// </summary>
        private static uint EnumerateDevices(string Machine, int Flags, string[] argv, CallbackFunc callback, ref GenericContext context)
        {
            HpLogger.Log.TraceIn();
            IntPtr Devs = NativeMethods.INVALID_HANDLE_VALUE_PTR;
            int argc = argv.Length;
            uint ExitStatus = EXIT_FAIL;
            uint CallbackStatus;
            int i;
            uint Index;
            NativeMethods.SP_DEVINFO_DATA DevInfo = new NativeMethods.SP_DEVINFO_DATA();
            NativeMethods.SP_DEVINFO_LIST_DETAIL_DATA DeviceInfoSetDetail = new NativeMethods.SP_DEVINFO_LIST_DETAIL_DATA();
            bool InfMatching = false;
            bool DeviceMatched;
            bool All = false;
            Guid ClassGUID = new Guid();
            uint RequiredSize = 0;
            int argIdx = 0;

            if (argc <= 0)
            {
                return EXIT_USAGE;
            }

            // Indexed by argv position, so entries before argIdx (the class and "*" arguments)
            // keep their defaults and are never read.
            IdEntry[] IdList = new IdEntry[argc];

            // A bare "=" is too short here and falls through to be parsed as an ID.
            if (argc > argIdx && (argv[argIdx]).Length >= 2 && (argv[argIdx])[0] == CLASS_PREFIX_CHAR)
            {
                // The buffer holds one GUID. ERROR_INSUFFICIENT_BUFFER, reported when more classes
                // share the name, is let through; any other failure returns EXIT_FAIL.
                if (NativeMethods.SetupDiClassGuidsFromName((argv[argIdx]).Substring(1), out ClassGUID, 1, out RequiredSize, Machine, IntPtr.Zero) == false)
                {
                    if (Marshal.GetLastWin32Error() != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                    {
                        HpLogger.Log.Verbose(string.Format("SetupDiClassGuidsFromName failed with error code {0}",Marshal.GetLastWin32Error()));
                        HpLogger.Log.TraceOut("result : " + ExitStatus);
                        return ExitStatus;
                    }
                }
                // No class has that name: the method returns EXIT_OK without any callback, which
                // Remove reports as EXIT_NOACTION.
                if (RequiredSize <= 0)
                {
                    HpLogger.Log.Verbose("Found 0 classes with the specified class guid");
                    // Found 0 classes with the specified class name
                    ExitStatus = EXIT_OK;
                    HpLogger.Log.TraceOut("result : " + ExitStatus);
                    return ExitStatus;
                }
                argIdx++;
            }
            // Only a lone "*" right after the optional class means all devices. With nothing left
            // after the class, e.g. {"=Net"}, every device of that class is taken too.
            if (argc > argIdx && (argv[argIdx]).Length == 1 && (argv[argIdx])[0] == WILD_CHAR)
            {
                All = true;
                argIdx++;
            }
            else if (argc <= argIdx)
            {
                All = true;
            }
            // Pattern matching is needed if any ID has a wildcard or is a hardware or compatible
            // ID; with only "@" instance IDs, the set is built from those IDs alone.
            for (i = argIdx; i < argc; i++)
            {
                IdList[i] = GetIdType(argv[i]);

                if (IdList[i].Wild != null || !IdList[i].InstanceId)
                {
                    InfMatching = true;
                }
            }
            // RequiredSize stays 0 unless a class name was given and found.
            var IsClassGUIDAbsent = RequiredSize <= 0;

            // Matching needs a full device list, either of all classes or of the named class,
            // filtered by Flags.
            if (InfMatching || All)
            {
                if (IsClassGUIDAbsent)
                {
                    // In this branch RequiredSize is 0, so the flags always carry
                    // DIGCF_ALLCLASSES; in the class branch below they never do.
                    Devs = NativeMethods.SetupDiGetClassDevsExW(IntPtr.Zero, 0,
                        IntPtr.Zero,
                        Convert.ToUInt32((RequiredSize > 0 ? 0 : NativeMethods.DIGCF_ALLCLASSES) | Flags),
                        IntPtr.Zero,
                        Machine,
                        IntPtr.Zero);
                }
                else
                {
                    Devs = NativeMethods.SetupDiGetClassDevsExW(ref ClassGUID, 0,
                        IntPtr.Zero,
                        Convert.ToUInt32((RequiredSize > 0 ? 0 : NativeMethods.DIGCF_ALLCLASSES) | Flags),
                        IntPtr.Zero,
                        Machine,
                        IntPtr.Zero);
                }
            }
            else
            {
                // With only instance IDs, the set starts empty and the IDs are opened into it
                // below.
                if (IsClassGUIDAbsent)
                {
                    Devs = NativeMethods.SetupDiCreateDeviceInfoListExW(IntPtr.Zero,
                        IntPtr.Zero,
                        Machine,
                        IntPtr.Zero);
                }
                else
                {
                    Devs = NativeMethods.SetupDiCreateDeviceInfoListExW(ref ClassGUID,
                        IntPtr.Zero,
                        Machine,
                        IntPtr.Zero);
                }
            }
            if (Devs != NativeMethods.INVALID_HANDLE_VALUE_PTR)
            {
                // Adds each "@" device to the set; a failure is logged and that ID is skipped.
                for (i = argIdx; i < argc; i++)
                {
                    if (IdList[i].InstanceId)
                    {
                        if (!NativeMethods.SetupDiOpenDeviceInfoW(Devs, IdList[i].String_, IntPtr.Zero, 0, IntPtr.Zero))
                        {
                            HpLogger.Log.Verbose(string.Format("SetupDiOpenDeviceInfo failed with error code {0}",Marshal.GetLastWin32Error()));
                        }
                    }
                }

                DeviceInfoSetDetail.cbSize = Convert.ToUInt32(Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_LIST_DETAIL_DATA)));
                // The detail supplies the machine handle for CM_Get_Device_ID_Ex; if the query
                // fails, ExitStatus stays EXIT_FAIL and no device is visited.
                if (!NativeMethods.SetupDiGetDeviceInfoListDetail(Devs, ref DeviceInfoSetDetail))
                {
                    HpLogger.Log.Verbose(string.Format("SetupDiGetDeviceInfoListDetail failed with error code {0}",Marshal.GetLastWin32Error()));
                }
                else
                {
                    // "*" overrides any patterns, so with {"*", "PCI*"} every device in the set is
                    // passed on.
                    if (All)
                    {
                        InfMatching = false;
                    }
                    DevInfo.cbSize = Convert.ToUInt32(Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_DATA)));
                    ExitStatus = EXIT_OK;
                    // SetupDiEnumDeviceInfo returns false after the last element, which ends the
                    // loop.
                    for (Index = 0; NativeMethods.SetupDiEnumDeviceInfo(Devs, Index, out DevInfo); Index++)
                    {
                        if (InfMatching)
                        {
                            i = argIdx;
                            DeviceMatched = false;
                            // Patterns are tried in argv order, and the first match ends the
                            // search.
                            while (i < argc && !DeviceMatched)
                            {
                                // A device whose ID cannot be read is compared as an empty string.
                                string DevId = NativeMethods.CM_Get_Device_ID_Ex(Convert.ToInt32(DevInfo.devInst), DeviceInfoSetDetail.RemoteMachineHandle) ?? string.Empty;

                                if (IdList[i].InstanceId)
                                {
                                    if (WildCardMatch(DevId, IdList[i]))
                                    {
                                        DeviceMatched = true;
                                    }
                                }
                                else
                                {
                                    // The hardware and compatible ID lists are read again for each
                                    // pattern; an unreadable property yields an empty list, which
                                    // matches nothing.
                                    string[] dev_sz = GetDevMultiSz(Devs, DevInfo, NativeMethods.SPDRP_HARDWAREID);
                                    string[] compat_sz = GetDevMultiSz(Devs, DevInfo, NativeMethods.SPDRP_COMPATIBLEIDS);

                                    if (WildCardMatch(dev_sz, IdList[i]) || WildCardMatch(compat_sz, IdList[i]))
                                    {
                                        DeviceMatched = true;
                                    }
                                }
                                i++;
                            }
                        }
                        else
                        {
                            DeviceMatched = true;
                        }
                        if (DeviceMatched)
                        {
                            // A non-OK result stops the walk. RemoveCallback always returns
                            // EXIT_OK, so Remove visits every match.
                            CallbackStatus = callback(Devs, ref DevInfo, Index, ref context);
                            if (CallbackStatus != EXIT_OK)
                            {
                                ExitStatus = CallbackStatus;
                                break;
                            }
                        }

                    }
                }
            }
            // The set is destroyed on every path that created it.
            if (Devs != NativeMethods.INVALID_HANDLE_VALUE_PTR)
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(Devs);
            }
            HpLogger.Log.TraceOut("result : " + ExitStatus);

            return ExitStatus;
        }

        /// <summary>
        /// Removes one device with DIF_REMOVE and records the outcome in Context: count rises only
        /// on success, and reboot is set when SetupAPI flags a needed restart. Failures are logged
        /// but still return EXIT_OK, so the enumeration goes on.
        /// </summary>
        private static uint RemoveCallback(IntPtr Devs, ref NativeMethods.SP_DEVINFO_DATA DevInfo, uint Index, ref GenericContext Context)
        {
            
            HpLogger.Log.TraceIn();
            NativeMethods.SP_REMOVEDEVICE_PARAMS rmdParams= new NativeMethods.SP_REMOVEDEVICE_PARAMS();
            NativeMethods.SP_DEVINSTALL_PARAMS devParams = new NativeMethods.SP_DEVINSTALL_PARAMS();
            string Status = string.Empty;
            NativeMethods.SP_DEVINFO_LIST_DETAIL_DATA DeviceInfoSetDetail = new NativeMethods.SP_DEVINFO_LIST_DETAIL_DATA();
            DeviceInfoSetDetail.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.SP_DEVINFO_LIST_DETAIL_DATA));

            // If the device ID cannot be obtained, the device is skipped without being counted.
            if (!NativeMethods.SetupDiGetDeviceInfoListDetail(Devs, ref DeviceInfoSetDetail))
            {
                HpLogger.Log.Verbose(string.Format("SetupDiGetDeviceInfoListDetail failed with error code: {0}", Marshal.GetLastWin32Error()));
                return EXIT_OK;
            }

            string DevID = NativeMethods.CM_Get_Device_ID_Ex((int)DevInfo.devInst, DeviceInfoSetDetail.RemoteMachineHandle);

            if (DevID == null)
            {
                HpLogger.Log.Verbose("CM_Get_Device_ID_Ex failed to return a device Id.");
                return EXIT_OK;
            }

            rmdParams.ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(typeof(NativeMethods.SP_CLASSINSTALL_HEADER));
            rmdParams.ClassInstallHeader.InstallFunction = NativeMethods.DIF_REMOVE;
            // DI_REMOVEDEVICE_GLOBAL removes the device from all hardware profiles, so HwProfile
            // is not used.
            rmdParams.Scope = NativeMethods.DI_REMOVEDEVICE_GLOBAL;
            rmdParams.HwProfile = 0;

            // cbSize covers only the header, while the length passed is that of the whole removal
            // structure.
            if (!NativeMethods.SetupDiSetClassInstallParams(Devs, ref DevInfo, ref rmdParams.ClassInstallHeader, (uint)Marshal.SizeOf(rmdParams)))
            {
                HpLogger.Log.Verbose(string.Format("SetupDiSetClassInstallParams failed with error code: {0}", Marshal.GetLastWin32Error()));
                Status = Context.strFail;
            }
            else
            {
                if (!NativeMethods.SetupDiCallClassInstaller(NativeMethods.DIF_REMOVE, Devs, ref DevInfo))
                {
                    HpLogger.Log.Verbose(string.Format("SetupDiCallClassInstaller failed with error code: {0}", Marshal.GetLastWin32Error()));
                    Status = Context.strFail;
                }
                else
                {
                    devParams.cbSize = (uint)Marshal.SizeOf(devParams);
                    // If the install parameters cannot be read, the removal counts as done without
                    // a reboot.
                    if (NativeMethods.SetupDiGetDeviceInstallParams(Devs, ref DevInfo, ref devParams) &&
                        (devParams.Flags & (NativeMethods.DI_NEEDREBOOT | NativeMethods.DI_NEEDRESTART)) != 0L)
                    {
                        Status = Context.strReboot;
                        Context.reboot = true;
                    }
                    else
                    {
                        Status = Context.strSuccess;
                    }
                    // Counted whether or not a reboot is pending.
                    Context.count++;
                }
            }
            HpLogger.Log.TraceOut(DevID + ": " + Status);
            return EXIT_OK;
        }

        /// <summary>
        /// Reads a REG_MULTI_SZ device property into a string array, or returns an empty array when
        /// the property cannot be read.
        /// </summary>
        private static string[] GetDevMultiSz(IntPtr Devs, NativeMethods.SP_DEVINFO_DATA DevInfo, uint Prop)
        {
            // Starts with 8196 bytes. On ERROR_INSUFFICIENT_BUFFER for a multi-string it retries
            // with RequiredSize + 4 bytes, and any other failure returns the empty array.
            int BufferSize = 8192 + 4;
            byte[] Buffer = new byte[BufferSize];
            uint RequiredSize, RegType;
            string[] devID= new string[0];

            while (!NativeMethods.SetupDiGetDeviceRegistryProperty(Devs, ref DevInfo, Prop, out RegType, Buffer, Convert.ToUInt32(BufferSize), out RequiredSize))
            {
                if (Marshal.GetLastWin32Error() == NativeMethods.ERROR_INSUFFICIENT_BUFFER && RegType == NativeMethods.REG_MULTI_SZ)
                {
                    BufferSize = Convert.ToInt32(RequiredSize) + 4;
                    Buffer = new byte[BufferSize];
                }
                else
                {
                    return devID;
                }
            }
            // The whole buffer is decoded, so unused zero bytes become trailing nulls that TrimEnd
            // removes: "A\0B\0\0" followed by zeros yields {"A", "B"}.
            devID = Encoding.Unicode.GetString(Buffer).TrimEnd('\0').Split('\0');
            return devID;
        }

        private static IdEntry GetIdType(string Id)
        {
            IdEntry Entry = new IdEntry();

            Entry.InstanceId = false;
            Entry.Wild = null;
            Entry.String_ = Id;
            if (Entry.String_.Length > 0 && (Entry.String_)[0] == INSTANCEID_PREFIX_CHAR)
            {
                Entry.InstanceId = true;
                Entry.String_ = (Entry.String_).Substring(1);
            }
            if (Entry.String_.Length > 0 && (Entry.String_)[0] == QUOTE_PREFIX_CHAR)
            {
                Entry.String_ = (Entry.String_).Substring(1);
            }
            else
            {
                // wcPos > 0 ignores a '*' in the first position, so "*PNP0A03" stays literal.
                int wcPos = Entry.String_.IndexOf(WILD_CHAR);
                if (wcPos > 0)
                {
                    Entry.Wild = Entry.String_.Substring(wcPos);
                }
            }
            return Entry;
        }

        /// <summary>
        /// The ID must match the whole item, without regard to case. Only an ID with Wild set
        /// treats its '*' as any run of characters; every other character is literal. For example,
        /// "PCI\VEN_8086*" matches "PCI\VEN_8086&amp;DEV_1234", and "*PNP0A03" matches only itself.
        /// </summary>
        private static bool WildCardMatch(string Item, IdEntry MatchEntry)
        {
            // Escape turns each '*' into "\*", which the Replace below widens to ".*"; all other
            // regex characters stay literal.
            string match = Regex.Escape(MatchEntry.String_);
            if (MatchEntry.Wild != null)
            {
                match = match.Replace("\\*", ".*");
            }
          
            // Both sides are lowercased, so "pci\ven_8086&dev_1234" matches a pattern written in
            // upper case.
            string input = Item.ToLower();
            match = match.ToLower();
            return Regex.IsMatch(input, "^" + match + "$");
        }

        /// <summary>
        /// True when any item matches; an empty array never matches.
        /// </summary>
        private static bool WildCardMatch(string[] Items, IdEntry MatchEntry)
        {
            foreach (var item in Items)
            {
                if (WildCardMatch(item, MatchEntry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On success, the first out value is the absolute path and the second its file name. A
        /// path that Path.GetFullPath rejects is logged and gives false, with both out values null.
        /// </summary>
        private static bool GetFullPathName(string path, out string InfFileName, out string FilePart)
        {
            try
            {
                InfFileName = System.IO.Path.GetFullPath(path);
                FilePart = System.IO.Path.GetFileName(InfFileName);
                return true;
            }
            catch(Exception ex)
            {
                HpLogger.Log.Verbose(ex.Message);
                InfFileName = null;
                FilePart = null;
                return false;
            }

        }
    }
}
