/*
 * Keeps a driver-side allow list of process IDs in step with running processes whose executables
 * match the configured process list. Initialize loads that list from the manifest, registers PID 4
 * and each process running at that moment, then subscribes to WMI process start and stop traces
 * and starts a two-minute timer. Start events add a PID once its name, signature, original file
 * name and status check out; stop events and the timer's sweep remove PIDs through the driver.
 * m_whitelistedPIDs records each PID sent to the driver and whether the driver accepted it, and a
 * reader/writer lock with a fixed timeout guards the retry paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Timers;
using IXVEVO.VELLANEX.Core;
using IXVEVO.VELLANEX.Driver;
using IXVEVO.VELLANEX.Helper;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Manifest;
using Timer = System.Timers.Timer;

namespace IXVEVO.VELLANEX.Watcher.Process
{
    /// <summary>
    /// Single instance reached through Instance; the private constructor leaves all setup to
    /// Initialize.
    /// </summary>
    public class WhitelistProcessMonitor
    {
        /// <summary>
        /// Configured process entries, matched by exact name; set by either InitializeWhitelist
        /// overload and left empty when the manifest has no driver whitelist.
        /// </summary>
        private List<ProcessNode> m_whitelistProcesses;

        /// <summary>
        ///     A shadow copy of the driver's whitelist cache, which isn't entirely accessible
        /// </summary>
        private ConcurrentDictionary<int, WhitelistItem> m_whitelistedPIDs = new ConcurrentDictionary<int, WhitelistItem>();

        /// <summary>
        /// Both watchers raise EventArrived on their own threads, so start, stop and timer handlers
        /// can run at the same time against m_whitelistedPIDs.
        /// </summary>
        private readonly ManagementEventWatcher m_processStartEvent =
            new ManagementEventWatcher(@"SELECT * FROM Win32_ProcessStartTrace");

        private readonly ManagementEventWatcher m_processStopEvent =
            new ManagementEventWatcher(@"SELECT * FROM Win32_ProcessStopTrace");

        /// <summary>
        /// While false, a process start event triggers initialization instead of adding that
        /// process.
        /// </summary>
        private bool m_isInitialized;

        private bool m_isMonitoring;
        /// <summary>
        /// Every acquisition is bounded by 10000 ms, and recursion is allowed so a holder may take
        /// the lock again.
        /// </summary>
        private readonly RWLockWithFixedTimeout m_whitelistLock = new RWLockWithFixedTimeout("Whitelist", 10000, LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Upper bound on attempts in both retry loops, ReAddToWhitelist(item) and
        /// RemoveWhitelistItem.
        /// </summary>
        private int m_numWhitelistRetries = 10;
        private WhitelistProcessMonitor() { }

        ~WhitelistProcessMonitor()
        {
            m_checkWhitelistTimer.Dispose();
        }

        /// <summary>
        /// AutoReset with a 120000 ms interval runs CleanWhitelistEvent every two minutes once
        /// enabled.
        /// </summary>
        private readonly Timer m_checkWhitelistTimer = new Timer
        {
            AutoReset = true,
            Interval = 120000d
        };

        /// <summary>
        /// Starts unsignalled and is set at the end of Initialize; ValidateWhitelistProcess(string)
        /// blocks on it.
        /// </summary>
        private ManualResetEvent _initializeWaiter = new ManualResetEvent(false);

        /// <summary>
        /// The list is filled before any event handler is attached, and the waiter is set last so
        /// callers blocked on it see a populated list.
        /// </summary>
        internal void Initialize()
        {
            HpLogger.Log.TraceIn();

            // Whitelist the Windows kernel
            InitializeWhitelist();

            EnableMonitoring();
            _initializeWaiter.Set();

            HpLogger.Log.TraceOut();
        }

        private void EnableMonitoring()
        {
            HpLogger.Log.TraceIn();

            // Guards against attaching the handlers twice, which would make each start, stop and
            // timer event run its handler twice.
            if (!m_isMonitoring)
            {
                HpLogger.Log.Verbose("Whitelist process monitoring is being enabled.");

                // Whitelist any new processes
                m_processStartEvent.EventArrived += ProcessStartedEvent;
                m_processStartEvent.Start();

                // Remove any closed processes
                m_processStopEvent.EventArrived += ProcessStoppedEvent;
                m_processStopEvent.Start();

                // Periodically remove whitelisted processes that have stopped or no longer match
                m_checkWhitelistTimer.Elapsed += CleanWhitelistEvent;
                m_checkWhitelistTimer.Enabled = true;

                m_isMonitoring = true;
            }

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// The kernel entry is added with a null path and no validation; every other running
        /// process goes through SetWhitelistProcess, which validates before adding.
        /// </summary>
        private void InitializeWhitelist(List<ProcessNode> whitelistProcesses)
        {
            HpLogger.Log.TraceIn();

            m_isInitialized = true;

            // Initialize the whitelisted processes
            m_whitelistProcesses = whitelistProcesses;

            // Whitelist the Windows kernel.
            var item = new WhitelistItem(4, null, "ntoskrnl.exe");
            AddToWhitelist(item);

            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                var filePath = ImpersonationHelper.GetProcessExecutionPath(process.Id);
                SetWhitelistProcess(process.Id, filePath, process.ProcessName);
            }

            HpLogger.Log.TraceOut();
        }

        private void InitializeWhitelist()
        {
            HpLogger.Log.TraceIn();

            // When DriverOptions or its Whitelist is null, the monitor is marked initialized with
            // an empty list, and no PID, not even the kernel's, is sent to the driver.
            var whitelist = State.Instance.GetVellanexManifest().VellanexConfiguration.DriverOptions?.Whitelist;
            if (whitelist != null)
                InitializeWhitelist(whitelist.Process.ToList());
            else
            {
                m_isInitialized = true;
                m_whitelistProcesses = new List<ProcessNode>();
            }

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// A tracked PID is dropped when its process is gone, its current path differs from the
        /// stored one, or the name derived from that path differs. Example: PID 1234 stored with
        /// C:\x\a.exe, later reused by a process at C:\y\b.exe, fails the path check and is
        /// removed.
        /// </summary>
        private void CleanWhitelistEvent(object obj, ElapsedEventArgs args)
        {
            HpLogger.Log.TraceIn();

            var activeProcesses = System.Diagnostics.Process.GetProcesses();
            var findInvalidProcesses = m_whitelistedPIDs.Where(x =>
            {
                // PID 4 is skipped because its stored path is null and it is never checked against
                // a live process here.
                if (x.Value.ProcessId == 4) //kernel ID
                {
                    return false;
                }

                var whitelistedProcess = activeProcesses.FirstOrDefault(y => x.Value.ProcessId == y.Id);
                if (whitelistedProcess == null)
                {
                    HpLogger.Log.Verbose($"Process {x.Value.ProcessId} {x.Value.ProcessName} has already stopped.");
                    return true;
                }

                var processPath = ImpersonationHelper.GetProcessExecutionPath(whitelistedProcess.Id);

                // Validate whether the process path matches the whitelisted Process dictionary item path
                if (!string.Equals(x.Value.ProcessPath, processPath))
                {
                    HpLogger.Log.Verbose(
                        $"Process {x.Value.ProcessId} {x.Value.ProcessName} does not have matching paths. {x.Value.ProcessPath} vs {processPath}");
                    return true;
                }

                // Get the process name to whitelist from the path or else process name
                var processNameToWhitelist = GetProcessNameToWhitelist(processPath, whitelistedProcess.ProcessName);

                // Validate whether the process name matches the whitelisted Process dictionary item process name
                if (!x.Value.ProcessName.Equals(processNameToWhitelist))
                {
                    HpLogger.Log.Verbose(
                        $"Process {x.Value.ProcessId} {x.Value.ProcessName} does not have matching names. {x.Value.ProcessName} vs {processNameToWhitelist}");
                    return true;
                }

                return false;
            }).ToList();

            // The ToList above builds the full list of invalid entries before any removal begins.
            if (findInvalidProcesses.Any())
            {
                var invalidProcesses = string.Empty;
                foreach (var item in findInvalidProcesses)
                {
                    invalidProcesses += $"\n #{item.Value.ProcessId}:\t{item.Value.ProcessName}\t{item.Value.ProcessPath}";
                }

                HpLogger.Log.Verbose(
                    $"{findInvalidProcesses.Count()} Processes need to be deleted from the whitelist because they're invalid. {invalidProcesses}");
            }

            // RemoveWhitelistItem derives the name again and acts only when that name is in the
            // configured list.
            foreach (var item in findInvalidProcesses)
            {
                RemoveWhitelistItem(item.Value.ProcessName, item.Value.ProcessPath,
                    item.Value.ProcessId);
            }

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Retry path after the driver rejected an add. Each attempt runs under the write lock: if
        /// the PID is no longer tracked, for example after a stop event removed it, the attempt
        /// returns true; otherwise the driver is asked again and the result is stored on the item.
        /// The loop ends on the first true, after at most m_numWhitelistRetries attempts.
        /// </summary>
        protected void ReAddToWhitelist(WhitelistItem item)
        {
            HpLogger.Log.TraceIn();

            var retryCount = 0;
            var hasLockTimedOut = true;

            for (; retryCount < m_numWhitelistRetries; retryCount++)
            {
                hasLockTimedOut = m_whitelistLock.WriteLockWithFixedTimeout(() =>
                {   
                    if (!m_whitelistedPIDs.ContainsKey(item.ProcessId))
                    {
                        return true;
                    }
                    var result = DriverController.Instance.AddToWhitelist(item.ProcessId,
                        NativeMethods.HPSRA_WHITELIST_OPERATION.ADD_TO_WHITELIST);
                    item.IsWhitelisted = result;
                    m_whitelistedPIDs.TryAdd(item.ProcessId, item);

                    if (result)
                    {
                        HpLogger.Log.Verbose("Re-added whitelist process. Process name: " +
                                             item.ProcessName + " Process Id: " + item.ProcessId);
                        return true;
                    }
                    return false;
                });
                if (hasLockTimedOut)
                {
                    break;
                }
            }

            // Reached with false only when every attempt returned false, so retryCount then equals
            // m_numWhitelistRetries.
            if(!hasLockTimedOut)
            {
                HpLogger.Log.Verbose($"Unable to add whitelist process after {retryCount} tries. Process name: " + item.ProcessName + " Process Id: " + item.ProcessId);
            }

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Resends every tracked PID to the driver under a single write lock and logs the PIDs the
        /// driver rejected; each item's IsWhitelisted is updated with the new result.
        /// </summary>
        public void ReAddToWhitelist()
        {
            HpLogger.Log.TraceIn();

            m_whitelistLock.WriteLockWithFixedTimeout(() =>
            {
                List<Int32> failedProcesses = new List<Int32>();
                
                // Copying the dictionary fixes the set of keys for the loop even if other threads
                // add or remove PIDs meanwhile.
                var snapshot = new ConcurrentDictionary<int, WhitelistItem>(m_whitelistedPIDs);
                foreach (Int32 key in snapshot.Keys)
                {
                    var result = DriverController.Instance.AddToWhitelist(key,
                        NativeMethods.HPSRA_WHITELIST_OPERATION.ADD_TO_WHITELIST);

                    if(snapshot.TryGetValue(key, out var item))
                    {
                        item.IsWhitelisted = result;
                        m_whitelistedPIDs.TryAdd(key, item);
                    }

                    if (!result)
                    {
                        failedProcesses.Add(key);
                    }
                }

                if (failedProcesses.Count > 0)
                {
                    HpLogger.Log.Verbose("Re-adding whitelist PIDs " +
                                         String.Join(", ", failedProcesses.ToArray<Int32>()) + " failed.");
                    return false;
                }
                return true;
            });

            HpLogger.Log.TraceOut();
        }

        private void ProcessStartedEvent(object sender, EventArrivedEventArgs e)
        {
            HpLogger.Log.TraceIn();
            // Before initialization, a start event with the driver enabled runs the full
            // initialization instead; the new process is then picked up by the process scan only
            // if it appears in GetProcesses.
            if (!m_isInitialized)
            {
                if (DriverController.Instance.IsEnabled())
                {
                    InitializeWhitelist();
                }
            }
            else
            {
                // ProcessName and ProcessID are properties of the Win32_ProcessStartTrace event.
                var processName = e.NewEvent.Properties["ProcessName"].Value.ToString();
                var processId = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
                var filePath = ImpersonationHelper.GetProcessExecutionPath(processId);
                SetWhitelistProcess(processId, filePath, processName);
            }

            HpLogger.Log.TraceOut();
        }

        private void SetWhitelistProcess(Int32 processId, String filePath, String processName)
        {
            HpLogger.Log.TraceIn();

            // A known path replaces the event's name with the file name, e.g. C:\Tools\app.exe
            // yields "app.exe".
            processName = GetProcessNameToWhitelist(filePath, processName);
            if (ValidateWhitelistProcess(filePath, processName))
            {
                var item = new WhitelistItem(processId, filePath, processName);
                AddToWhitelist(item);
            }

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Add Process Id into whitelist table with add or replace since process id is recycled.
        /// </summary>
        /// <param name="item"></param>
        private void AddToWhitelist(WhitelistItem item)
        {
            // The result is stored even on failure, so a rejected PID stays tracked with
            // IsWhitelisted false, which lets the retry path find it.
            var result = DriverController.Instance.AddToWhitelist(item.ProcessId,
                NativeMethods.HPSRA_WHITELIST_OPERATION.ADD_TO_WHITELIST);
            item.IsWhitelisted = result;
            m_whitelistedPIDs.AddOrUpdate(item.ProcessId, item, (key, oldValue) => item);

            if (result)
            {
                HpLogger.Log.Verbose("Set whitelist process. Process name: " +
                                     item.ProcessName + " Process Id: " + item.ProcessId);
            }
            else
            {
                ReAddToWhitelist(item);
            }
        }

        private Boolean ValidateWhitelistProcess(String filePath, String processName)
        {
            var validProcess = false;

            HpLogger.Log.Verbose("Validating process: " + processName);

            // With no path, a listed name is accepted when some exception name contains it; with a
            // path, the publisher signature, original file name and a Status of "1" are all
            // required.
            if (m_whitelistProcesses.Any(a => a.Name.Equals(processName)))
            {
                HpLogger.Log.Verbose("Process found: " + processName);

                if (string.IsNullOrEmpty(filePath))
                {
                    if (Global.ExceptionProcessNames.Any(x => x.Contains(processName)))
                    {
                        validProcess = true;
                    }
                }
                else
                {
                    var nodeprocess = m_whitelistProcesses.Find(a => a.Name.Equals(processName));
                    var certSigned = AssemblySignatureAuthentication.Instance.ValidateSignaturesFromAssembly(filePath,
                        nodeprocess.Publisher);

                    // The single & makes both signature results count; Status is compared last.
                    validProcess = AssemblySignatureAuthentication.Instance.ValidateOriginalFileName(filePath,
                                       nodeprocess.OriginalFileName)
                                   & certSigned
                                   && nodeprocess.Status == "1";
                }
            }

            return validProcess;
        }
        /// <summary>
        /// External check by path: the file must exist, then the call blocks until initialization
        /// finishes before matching the file name against the configured list.
        /// </summary>
        internal Boolean ValidateWhitelistProcess(String processPath)
        {
            var validProcess = false;

            if (!File.Exists(processPath))
            {
                return false;
            }

            if (!_initializeWaiter.WaitOne(0))
            {
                HpLogger.Log.Verbose("Waiting for whitelist to be initialized before accessing it...");
            }

            // No timeout is given, so a caller arriving before Initialize has finished waits until
            // the event is set.
            _initializeWaiter.WaitOne();

            // get file information.
            var attackerName = Path.GetFileName(processPath);

            HpLogger.Log.Verbose("Validating process: " + processPath);

            if (m_whitelistProcesses.Any(a => a.Name.Equals(attackerName)))
            {
                HpLogger.Log.Verbose("Process found: " + attackerName);

                var nodeprocess = m_whitelistProcesses.Find(a => a.Name.Equals(attackerName));
                var certSigned =
                    AssemblySignatureAuthentication.Instance.ValidateSignaturesFromAssembly(processPath,
                        nodeprocess.Publisher);
                var result =
                    AssemblySignatureAuthentication.Instance.ValidateOriginalFileName(processPath,
                        nodeprocess.OriginalFileName);

                HpLogger.Log.Verbose("Status: " + nodeprocess.Status);

                validProcess = result & certSigned && nodeprocess.Status == "1";
            }

            return validProcess;
        }

        /// <summary>
        /// With a path, returns its file name; otherwise the first exception name containing
        /// processName, or processName itself. Example: "svc" with an exception entry "svc.exe"
        /// gives "svc.exe". Any exception is swallowed and leaves the current value unchanged.
        /// </summary>
        private string GetProcessNameToWhitelist(string filePath, string processName)
        {
            var processNameToWhitelist = processName;
            try
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    processNameToWhitelist = Path.GetFileName(filePath);
                }
                else
                {
                    processNameToWhitelist = Global.ExceptionProcessNames.FirstOrDefault(x => x.Contains(processName)) ?? processName;
                }
            }
            catch
            {
                // swallow
            }

            return processNameToWhitelist;
        }

        /// <summary>
        /// The PID's current path is looked up and passed with the event's name to
        /// RemoveWhitelistItem, which derives the name to match.
        /// </summary>
        private void ProcessStoppedEvent(object sender, EventArrivedEventArgs e)
        {
            HpLogger.Log.TraceIn();
            var processName = e.NewEvent.Properties["ProcessName"].Value.ToString();
            var processId = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
            var filePath = ImpersonationHelper.GetProcessExecutionPath(processId);
            RemoveWhitelistItem(processName, filePath, processId);
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Each attempt runs under the read lock: an untracked PID returns false and stops the
        /// loop; a successful driver removal drops the PID from the dictionary and also returns
        /// false; a driver failure returns true and leads to another attempt, up to
        /// m_numWhitelistRetries.
        /// </summary>
        private void RemoveWhitelistItem(string processName, string filePath, int processId)
        {
            HpLogger.Log.TraceIn();

            processName = GetProcessNameToWhitelist(filePath, processName);

            if (m_whitelistProcesses.Any(a => a.Name.Equals(processName)))
            {
                var retryCount = 0;
                var hasLockTimedOut = true;

                for (; retryCount < m_numWhitelistRetries; retryCount++)
                {
                    hasLockTimedOut = m_whitelistLock.ReadLockWithFixedTimeout(() =>
                    {
                        if (!m_whitelistedPIDs.ContainsKey(processId))
                        {
                            HpLogger.Log.Verbose(string.Format("Process Id {0} doesn't exist in whitelist. Remove attempts will stop.'", processId));
                            return false;
                        }
                        if (DriverController.Instance.AddToWhitelist(processId,
                            NativeMethods.HPSRA_WHITELIST_OPERATION.REMOVE_FROM_WHITELIST))
                        {
                            HpLogger.Log.Verbose("Remove whitelist process. Process name: " + processName +
                                                 " Process Id: " + processId);
                            m_whitelistedPIDs.TryRemove(processId, out _);
                            return false;
                        }
                        return true;
                    });

                    if(!hasLockTimedOut)
                    {
                        break;
                    }
                }
                
                // True here means every attempt ended in a driver failure.
                if(hasLockTimedOut)
                {
                    HpLogger.Log.Verbose($"Unable to remove whitelist process after {retryCount} tries. Process name: {processName}" + $" Process Id: {processId}");
                }
            }

            HpLogger.Log.TraceOut();
        }

        public bool IsWhitelisted(Int32 processId)
        {
            // True when the PID is tracked and the driver accepted it; a tracked but rejected PID
            // gives false.
            return m_whitelistedPIDs.TryGetValue(processId, out var item) && item.IsWhitelisted;
        }

        public bool IsProcessNameWhitelisted(String processName)
        {
            // string.Equals is ordinal and case-sensitive, so "App.exe" does not match a
            // configured "app.exe".
            return m_whitelistProcesses.Any(x => x.Name.Equals(processName));
        }

        private static WhitelistProcessMonitor m_instance;
        public static WhitelistProcessMonitor Instance
        {
            get
            {
                // Created on first access and kept for the life of the process.
                return m_instance ?? (m_instance = new WhitelistProcessMonitor());
            }
        }
    }

    /// <summary>
    /// Identity fields are fixed at construction; IsWhitelisted changes to record the latest driver
    /// result for the PID.
    /// </summary>
    public class WhitelistItem
    {
        private readonly int _ProcessId;
        public int ProcessId => _ProcessId;
        private readonly string _ProcessPath;
        public string ProcessPath => _ProcessPath;
        private readonly string _ProcessName;
        public string ProcessName => _ProcessName;
        public bool IsWhitelisted { get; set; }

        public WhitelistItem(int processId, string processPath, string processName, bool isWhitelisted = false)
        {
            _ProcessId = processId;
            _ProcessPath = processPath;
            _ProcessName = processName;
            IsWhitelisted = isWhitelisted;
        }
    }
}
