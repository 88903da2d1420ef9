/*
 * Keeps one configured application running in the active user session and checks that the running
 * binary is the expected one. It finds the application's process, checks the executable's
 * signature and original file name, and registers a one-shot native wait on the process handle so
 * that an exit raises a callback. That callback goes through Parent.FixWithPossibleDelay into
 * HandleProcessStatusChangedEvent, which restarts the application, kills a non-compliant instance,
 * or attaches to another running instance. Session start and end events from LogonSessionMonitor
 * rebuild or drop the wait. _CurrentProcessId, the wait handles guarded by _WaitObjectSync, and
 * _SessionEndEvent are shared between these event, callback and task paths.
 */
using IXVEVO.VELLANEX.Analytics;
using IXVEVO.VELLANEX.Analytics.DataClasses.Enums;
using IXVEVO.VELLANEX.Core;
using IXVEVO.VELLANEX.Driver;
using IXVEVO.VELLANEX.Helper;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Util;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.VELLANEX.Watcher.Process
{
    /// <summary>
    /// Equality is defined by configuration values. The type is disposable because it owns a
    /// registered native wait, the process handle it waits on, and subscriptions on the
    /// LogonSessionMonitor singleton.
    /// </summary>
    internal class ApplicationItem : ProcessItem, IDisposable
    {
        #region Inner types

        /// <summary>
        /// Shape of the native wait callback: a context pointer plus a flag that is true only when
        /// a timeout elapsed. WaitForApplicationToStop marshals a delegate of this type to a
        /// function pointer.
        /// </summary>
        private delegate void ProcessStatusChangedCallbackDelegate(IntPtr parameter, bool timerOrWaitFired);

        #endregion

        #region Private Fields

        /// <summary>
        /// With this flag the callback runs at most once per registration. After an exit fires, the
        /// process has to be attached again with a new WaitForApplicationToStop call, which
        /// HandleProcessStatusChangedEvent does when it finds another instance.
        /// </summary>
        private const byte WT_EXECUTEONLYONCE = 0x00000008;
        /// <summary>
        /// Win32 access right that lets the opened process handle be waited on. It is the only
        /// right requested for the exit wait.
        /// </summary>
        private const uint SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// Win32 access right required by the image-path queries in GetProcessExecutionPath and
        /// IsProcessRunning.
        /// </summary>
        private const uint PROCESS_QUERY_INFORMATION = 0x00000400;
        private const uint PROCESS_TERMINATE = 0x00000001;

        /// <summary>
        /// Handle from RegisterWaitForSingleObject. A non-zero value means an exit wait is
        /// registered. CloseWaitHandle unregisters it and sets it back to zero.
        /// </summary>
        private IntPtr _WaitObject = IntPtr.Zero;
        /// <summary>
        /// Process handle being waited on. It is volatile because the thread-pool callback reads it
        /// outside the lock to drop events that arrive after unregistering.
        /// </summary>
        private volatile IntPtr _WaitProcess = IntPtr.Zero;
        /// <summary>
        /// Guards _WaitObject and _WaitProcess as a pair, so a close and a new registration cannot
        /// interleave.
        /// </summary>
        private object _WaitObjectSync = new object();
        /// <summary>
        /// The delegate is kept in a field so the garbage collector cannot reclaim it while native
        /// code still holds the function pointer made from it. It is cleared only after
        /// CloseWaitHandle has run.
        /// </summary>
        private volatile ProcessStatusChangedCallbackDelegate _ChangeDelegate = null;
        private volatile IntPtr _NotifyCallback = IntPtr.Zero;
        /// <summary>
        /// Full image path of the running instance, written by GetProcessExecutionPath.
        /// ValidateProcess checks this path instead of the configured Path once a process id is
        /// known.
        /// </summary>
        private string _CurrentApplicationPath = string.Empty;
        /// <summary>
        /// Expected original file name of the binary. It is passed to ValidateOriginalFileName,
        /// sent to analytics only with InvalidOriginalFileName events, and takes part in equality.
        /// </summary>
        private string _OriginalFileName = string.Empty;
        /// <summary>
        /// Name with the extension stripped, for example "tool.exe" becomes "tool". It is the form
        /// used by Process.GetProcessesByName and ReportForcedQuitApplicationItem.
        /// </summary>
        protected string _NameWithoutExtension;
        /// <summary>
        /// When false, restart success and failure messages are not logged and the parent is told
        /// not to show toasts.
        /// </summary>
        protected bool _ShouldSendToastNotification = true;
        /// <summary>
        /// Seconds RunWatchAndFixAsync gives the application to start on its own before restarting
        /// it. It is converted to milliseconds when used.
        /// </summary>
        private uint _TimeToWaitForApplicationToRun_s = 5;
        /// <summary>
        /// Manual reset: the event stays signalled until ShouldIgnoreDueToShutdown or the next
        /// session start resets it.
        /// </summary>
        private ManualResetEvent _SessionEndEvent = new ManualResetEvent(false);
        /// <summary>
        /// When true, a stop event first waits up to 60 seconds for a session end, so an exit
        /// caused by logoff is not "fixed" by a restart.
        /// </summary>
        internal bool WaitForShutdownBeforeFix;
        /// <summary>
        /// Set once by Dispose. The exit handler, RunWatchAndFixAsync and DoWatchAndFix return
        /// early when it is set.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls
        #endregion

        #region Constructor
        /// <summary>
        /// The base class stores the identity values. The remaining arguments configure validation,
        /// timing and shutdown handling. Passing subscribe as false leaves the object detached from
        /// session events.
        /// </summary>
        public ApplicationItem(string name, string path, string publisher, bool isNamedPipeClient, string args, string originalFileName, bool subscribe = true, bool waitForShutdownBeforeFix = false,
            uint timeToWaitForApplicationToRun_s = 5) : base(name, path, publisher, isNamedPipeClient, args)
        {
            // Name is expected to be a file name such as "tool.exe", giving "tool".
            _NameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(Name);
            _OriginalFileName = originalFileName;
            WaitForShutdownBeforeFix = waitForShutdownBeforeFix;
            _TimeToWaitForApplicationToRun_s = timeToWaitForApplicationToRun_s;

            // Don't listen for session changes if we are building an object to compare 
            if (subscribe)
            {
                // The singleton holds these handlers until Dispose removes them, so a subscribed
                // item stays reachable until it is disposed.
                LogonSessionMonitor.Instance.SessionStarted += OnSessionStarted;
                LogonSessionMonitor.Instance.SessionEnded += OnSessionEnded;
            }
        }

        /// <summary>
        /// Executes DoWatchAndFix on the session start event
        /// </summary>
        protected void OnSessionStarted(object sender, int sessionId)
        {
            // Runs on the monitor's thread and blocks it until the watch-and-fix task completes,
            // which can include the wait for the application to start on its own.
            HpLogger.Log.TraceIn();
            try
            {
                // A logoff signal that no stop consumed belongs to the ended session.
                _SessionEndEvent.Reset();
                // The parent's watch status is refreshed before it is read, so the DontWatch check
                // sees the state for the new session.
                Parent?.SetSrraWatchStatus();

                if (Parent != null && Parent.Status != WatchedItemStatus.DontWatch)
                {
                    HpLogger.Log.Verbose($"{Parent.Description}, status = {Parent.Status}, OnSessionStarted triggered",
                        LogEventID.VELLANEX_DEFAULT);
                    // Unregistering first drops any wait and delegate left from the previous
                    // session. Registering then looks up the process in the new session and
                    // attaches to it if it is running.
                    UnRegisterForChangeNotifications();
                    RegisterForChangeNotifications();
                    // Blocking on the task means exceptions arrive wrapped in an
                    // AggregateException, which the catch below logs.
                    RunWatchAndFixAsync(true).Wait();
                }

            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex,  "Unable to Register application item watcher (" + Name + ")");
            }
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Executes Unregister on the session end event
        /// </summary>
        protected void OnSessionEnded(object sender, int sessionId)
        {
            HpLogger.Log.TraceIn();
            try
            {
                // Setting the event before unregistering wakes a stop handler that is blocked in
                // ShouldIgnoreDueToShutdown, so it abandons the restart.
                _SessionEndEvent.Set();
                UnRegisterForChangeNotifications();
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex, "Unable to UnRegister application item watcher (" + Name + ")");
            }
            HpLogger.Log.TraceOut();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Either attaches an exit wait to the running instance, or marks the member unregistered
        /// and queues it as unstable. Which branch runs depends on CanMemberBeWatched, which is
        /// false only when session enumeration is reported as not operational.
        /// </summary>
        public override void RegisterForChangeNotifications()
        {
            HpLogger.Log.TraceIn();
            if (CanMemberBeWatched())
            {
                IsRegisteredForChangeNotifications = true;
                Status = WatchedMemberStatus.AllGood;
                int processId;
                // A negative id means no matching process was found in the active session.
                ImpersonationHelper.GetActiveProcessIdByName(Name, out processId, Path, Publisher);
                _CurrentProcessId = processId;
                if (_CurrentProcessId < 0)
                {
                    // The application is not running
                    // Ignore the operation since watch and fix will start it eventually
                    HpLogger.Log.Verbose($"Process {Name} is not running. Waiting to execute the DoWatchAndFix");
                    // Nothing is started here. A later watch-and-fix pass starts the application.
                    PublishEventToAnalytics(SureRunComplianceStateTypes.ProcessNotRunning);
                }
                else
                {
                    // The application is running
                    HpLogger.Log.Verbose($"Process {Name} is running. Validating process");
                    // The result is not checked here. A failed attach leaves _WaitObject at zero,
                    // so no exit callback will arrive for this instance.
                    WaitForApplicationToStop(_CurrentProcessId);
                }
            }
            else
            {
                IsRegisteredForChangeNotifications = false;
                HpLogger.Log.Verbose("Unable to watch process " + Name + ".");

                Status = WatchedMemberStatus.WatcherUnregistered;
                // Subclass hook. The base implementation does nothing.
                TryStartApplicationEvenIfCantBeWatched();

                // Enqueue member to the unstable members list
                WatchedItemHandler.Instance.EnqueueUnstableMember(this);
                PublishEventToAnalytics(SureRunComplianceStateTypes.Unstable);

            }
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Returns true only when both the signature check and the original file name check pass.
        /// Each failure publishes its own analytics state, and any exception yields false.
        /// </summary>
        internal override bool ValidateProcess()
        {
            HpLogger.Log.TraceIn();
            bool ret = false;

            try
            {
                HpLogger.Log.Verbose("Validating signature authentication for the application " + Name);

                // Remove arguments from path string
                string path = StringsHelper.GetPathWithoutArguments(Path);

                // When a process is known, the check targets the binary that is actually executing
                // rather than the configured path, so a same-named program from another location
                // fails validation.
                if (_CurrentProcessId != -1)
                {
                    GetProcessExecutionPath(_CurrentProcessId);
                    path = StringsHelper.GetPathWithoutArguments(_CurrentApplicationPath);
                }

                ret = AssemblySignatureAuthentication.Instance.ValidateSignaturesFromAssembly(path, Publisher);
                if (ret)
                {
                    ret = AssemblySignatureAuthentication.Instance.ValidateOriginalFileName(path, _OriginalFileName);
                    if (!ret)
                    {
                        HpLogger.Log.Verbose("Process binary failed original filename check. Process: " + Name);
                        PublishEventToAnalytics(SureRunComplianceStateTypes.InvalidOriginalFileName);
                    }
                }
                else
                {
                    HpLogger.Log.Verbose("Process binary failed signature checking. Process: " + Name);
                    PublishEventToAnalytics(SureRunComplianceStateTypes.InvalidSignature);
                }
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex);
                ret = false;
            }

            HpLogger.Log.TraceOut();
            return ret;
        }
        #endregion


        /// <summary>
        /// Returns true only when the process was opened and the native wait was registered. Each
        /// call replaces any earlier wait, so at most one exit wait exists per item.
        /// </summary>
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
        public bool WaitForApplicationToStop(int processId)
        {
            HpLogger.Log.TraceIn();
            bool ret = false;
            int err;

            try
            {
                // Marks this region as tied to the current OS thread while native handles are
                // opened and the last Win32 error is read.
                Thread.BeginThreadAffinity();
                // The field is assigned before the function pointer is taken, so the delegate
                // stays referenced for as long as the wait exists.
                _ChangeDelegate = ReceivedProcessStatusChangedEvent;

                IntPtr timerHandle = IntPtr.Zero;
                uint waitFlags = WT_EXECUTEONLYONCE;

                // Releases the previous wait and handle first. Without this, re-attaching would
                // leak them and could leave two callbacks able to fire.
                CloseWaitHandle();
                lock (_WaitObjectSync)
                {
                    // The handle is opened with SYNCHRONIZE only. A zero handle, for example when
                    // the process has already exited, takes the error branch below.
                    _WaitProcess = NativeMethods.OpenProcess(SYNCHRONIZE, true, processId);

                    if (_WaitProcess != IntPtr.Zero)
                    {
                        _NotifyCallback = Marshal.GetFunctionPointerForDelegate(_ChangeDelegate);
                        // A timeout of -1 is INFINITE, so the callback fires only when the process
                        // ends, and then only once because of WT_EXECUTEONLYONCE.
                        if (!NativeMethods.RegisterWaitForSingleObject(out _WaitObject, _WaitProcess, _NotifyCallback, out timerHandle, -1, waitFlags))
                        {
                            err = Marshal.GetLastWin32Error();
                            HpLogger.Log.Verbose(string.Format("Could not RegisterWaitForSingleObject configuration for process {0}. ErrCode: {1}", Name, err));
                        }
                        else
                        {
                            HpLogger.Log.Verbose(string.Format("Attached to process {0}. ProcessID: {1}", Name, _CurrentProcessId));
                            ret = true;
                        }
                    }
                    else
                    {
                        err = Marshal.GetLastWin32Error();
                        HpLogger.Log.Verbose(string.Format("Could not OpenProcess configuration for process {0}. ErrCode: {1}", Name, err));
                    }
                }
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex);
            }
            finally
            {
                Thread.EndThreadAffinity();
            }

            HpLogger.Log.TraceOut();
            return ret;

        }

        /// <summary>
        /// Use the driver to protect the process and register applicationItem to be observed.
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public bool ProtectProcess(int processId)
        {
            // Asks the driver to protect the process first and attaches the exit wait only if that
            // succeeds. The result is true only when both steps succeed.
            HpLogger.Log.TraceIn(processId.ToString());
            bool ret;
            DriverController driverController = DriverController.Instance;
            ret = driverController.ProtectProcess(processId);

            if (ret)
            {
                HpLogger.Log.Verbose("The process is being protected by the driver");

                ret = WaitForApplicationToStop(processId);

                if (ret)
                {
                    HpLogger.Log.Verbose("The process is being watched.");
                }
                else
                {
                    HpLogger.Log.Verbose("Failed to register the process to be observed.");
                }
            }
            else
            {
                HpLogger.Log.Verbose("Failed to protect the process using the driver.");
            }
            HpLogger.Log.TraceOut(ret.ToString());
            return ret;
        }

        /// <summary>
        /// On success it stores the process's full image path in _CurrentApplicationPath. On
        /// failure it only logs the error.
        /// </summary>
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
        private void GetProcessExecutionPath(int processId)
        {
            HpLogger.Log.TraceIn();
            IntPtr processHandle = IntPtr.Zero;
            int err;
            processHandle = NativeMethods.OpenProcess(PROCESS_QUERY_INFORMATION, true, processId);

            if (processHandle != IntPtr.Zero)
            {
                // Buffer capacity in characters. The query also uses this variable as an in/out
                // length.
                int queryPath = 1024;
                StringBuilder exePath = new StringBuilder(queryPath);
                if (NativeMethods.QueryFullProcessImageName(processHandle, 0, exePath, ref queryPath))
                {
                    // Surrounding backslashes and quotes are trimmed before environment variables
                    // are expanded, for example a quoted "C:\App\a.exe" becomes C:\App\a.exe.
                    _CurrentApplicationPath = Environment.ExpandEnvironmentVariables(exePath.ToString().Trim(new[] { '\\', '"' }));
                }
                else
                {
                    err = Marshal.GetLastWin32Error();
                    HpLogger.Log.Verbose(string.Format("Could not load QueryFullProcessImageName configuration for process {0}. ErrCode: {1}", Name, err));
                }
            }
            else
            {
                err = Marshal.GetLastWin32Error();
                HpLogger.Log.Verbose(string.Format("Could not load ProcessId configuration for process {0}. ErrCode: {1}", Name, err));
            }

            // The query handle is closed whether or not the query succeeded, so the handle is not
            // kept.
            if (processHandle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(processHandle);
            }
            HpLogger.Log.TraceOut();
        }


        #region Private Methods
        /// <summary>
        /// Tears down the exit wait before closing the process handle it waits on. Each step has
        /// its own try, so a failure in the first does not leave the handle open.
        /// </summary>
        private void CloseWaitHandle()
        {
            HpLogger.Log.TraceIn();
            lock (_WaitObjectSync)
            {
                try
                {
                    if (_WaitObject != IntPtr.Zero)
                    {
                        if (!NativeMethods.UnregisterWait(_WaitObject))
                        {
                            HpLogger.Log.Verbose(string.Format("Fail on UnregisterWait ({0})", Marshal.GetLastWin32Error()));
                        }
                        // Zeroed even when UnregisterWait fails, so the same wait handle is not
                        // unregistered twice.
                        _WaitObject = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                    HpLogger.Log.Exception(ex);
                }

                try
                {
                    if (_WaitProcess != IntPtr.Zero)
                    {
                        if (!NativeMethods.CloseHandle(_WaitProcess))
                        {
                            HpLogger.Log.Verbose(string.Format("Fail on CloseHandle ({0})", Marshal.GetLastWin32Error()));
                        }
                        _WaitProcess = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                    HpLogger.Log.Exception(ex);
                }
            }
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Checks that _CurrentProcessId still names this application. A lookup is done only when
        /// the id is -1; otherwise the cached id is reused. A match also refreshes
        /// _CurrentApplicationPath.
        /// </summary>
        public bool IsProcessRunning()
        {
            bool ret = false;

            if (_CurrentProcessId == -1)
            {
                int processId;
                ImpersonationHelper.GetActiveProcessIdByName(Name, out processId, Path, Publisher);
                _CurrentProcessId = processId;
            }

            if (_CurrentProcessId > -1)
            {
                StringBuilder imagePath = new StringBuilder(512);
                IntPtr processHandle = NativeMethods.OpenProcess(PROCESS_QUERY_INFORMATION, true, _CurrentProcessId);

                try
                {
                    // Returns the path length, or 0 on failure, which covers a process that could
                    // not be opened.
                    if (NativeMethods.GetProcessImageFileName(processHandle, imagePath, 512) > 0)
                    {
                        string processName = System.IO.Path.GetFileName(imagePath.ToString());

                        // Only the file-name part is compared, ignoring case. If cached id 1234
                        // now belongs to "other.exe", the result is false.
                        ret = Name.Equals(processName, StringComparison.InvariantCultureIgnoreCase);
                        if (ret)
                        {
                            HpLogger.Log.Verbose("Process " + Name + " is up and running. Getting its current process path");
                            GetProcessExecutionPath(_CurrentProcessId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HpLogger.Log.Exception(ex);
                }
                finally
                {
                    if (processHandle != IntPtr.Zero)
                    {
                        NativeMethods.CloseHandle(processHandle);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Releases the exit wait and its process handle before the delegate is dropped, and
        /// detaches the session handlers. The handlers and watch-and-fix methods check
        /// disposedValue and stop once it is set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The native wait is closed before the delegate and pointer are dropped, so native
                // code never calls through a released delegate.
                CloseWaitHandle();
                _ChangeDelegate = null;
                _NotifyCallback = IntPtr.Zero;
                disposedValue = true;
                // Unsubscribing runs on both the Dispose and the finalizer path. Any exception is
                // swallowed so cleanup cannot throw from a finalizer.
                try
                {
                    LogonSessionMonitor.Instance.SessionStarted -= OnSessionStarted;
                    LogonSessionMonitor.Instance.SessionEnded -= OnSessionEnded;
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Cleanup has already run, so finalization is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// If Dispose was never called, the finalizer still releases the native wait and process
        /// handle through the same path.
        /// </summary>
        ~ApplicationItem()
        {
            Dispose(false);
        }

        /// <summary>
        /// Reading Status has side effects. When the parent forbids fixes it runs a WatchOnly pass,
        /// and when the member is AllGood but the process is suspended it kills the process. Reads
        /// inside this class go through the same logic.
        /// </summary>
        public override WatchedMemberStatus Status
        {
            get
            {

                if (!Parent.MembersAllowedToFix)
                {
                    WatchOnly();
                }
                if (base.Status == WatchedMemberStatus.AllGood && IsSuspended(_CurrentProcessId) == true)
                {
                    PublishEventToAnalytics(SureRunComplianceStateTypes.ProcessPaused);
                    // Killing moves the status away from AllGood, so a later read does not trigger
                    // a second kill while the status stays that way.
                    WatchedMemberStatus statusresult = KillUncompliantProcess();
                    SendToAnalyticsResultFromTryingToKillUncompliantApplication(statusresult);
                }
                return base.Status;
            }
            set
            {
                base.Status = value;
            }
        }

        /// <summary>
        /// Returns true only when a session end is signalled within 60 seconds. It blocks the
        /// calling thread for up to that long, and only when WaitForShutdownBeforeFix is set.
        /// </summary>
        private bool ShouldIgnoreDueToShutdown()
        {
            // Wait for the session end event if the item is set to WaitForShutdownBeforeFix and if the application received a stop event
            if (WaitForShutdownBeforeFix)
            {
                HpLogger.Log.Verbose($"Received a Stop event for the application {Name}, waiting {60} seconds " +
                                            $"for session end.");
                Stopwatch waitStopwatch = new Stopwatch();
                waitStopwatch.Start();
                // The event is set by OnSessionEnded. It stays set until a stop handled here
                // consumes it or OnSessionStarted resets it for the new session.
                if (_SessionEndEvent.WaitOne(60000))
                {
                    // Resetting here consumes the signal, so only one stop is suppressed per
                    // logoff.
                    _SessionEndEvent.Reset();
                    // Elapsed.Seconds is the seconds component of the elapsed time, and is at most
                    // 59 within this 60-second wait.
                    HpLogger.Log.Verbose($"Session end detected after {waitStopwatch.Elapsed.Seconds} seconds, aborting fix.");
                    return true;
                }
                HpLogger.Log.Verbose("Session end never detected; fixing.");
            }
            return false;
        }

        /// <summary>
        /// Handles one process exit. After the checks it drops the spent wait and looks the process
        /// up again, then restarts it, schedules a fix for a non-compliant instance, or attaches to
        /// another instance.
        /// </summary>
        private void HandleProcessStatusChangedEvent(IntPtr lpParameter, bool timerOrWaitFired)
        {
            // A callback that arrives after UnRegisterForChangeNotifications or CloseWaitHandle
            // finds zero handles and is dropped.
            if (_WaitObject == IntPtr.Zero || _WaitProcess == IntPtr.Zero)
            {
                HpLogger.Log.Verbose("Received a Stop event for the application " + Name + " but we unregistered for this kind of event");
                HpLogger.Log.TraceOut();
                return;
            }

            // The shutdown wait runs before the disposed check, so this path can block for up to
            // 60 seconds even for an item that is being disposed.
            if (ShouldIgnoreDueToShutdown() || disposedValue)
            {
                HpLogger.Log.TraceOut();
                return;
            }

            // The one-shot wait has fired and will not fire again, so its handles are released
            // before a new wait may be attached.
            CloseWaitHandle();

            try
            {
                HpLogger.Log.Verbose("Received an Stop event for the application " + Name);
                int processId;
                // A fresh lookup is needed because another instance may have started since the
                // watched one exited.
                ImpersonationHelper.GetActiveProcessIdByName(Name, out processId, Path, Publisher);
                _CurrentProcessId = processId;

                // Check if the process is running
                // If it is running, then don't handle it.
                if (_CurrentProcessId < 1)
                {
                    HpLogger.Log.Verbose("Restarting Process " + Name + ".");

                    // Application stopped and we caught it, set this status so we can put it in alert
                    Status = WatchedMemberStatus.ProcessStopped;
                    PublishEventToAnalytics(SureRunComplianceStateTypes.ProcessStopped);
                    ScheduleProcessFixEvent(this);
                }
                else if (!Parent.AreProcessDependenciesCompliant())
                {
                    PublishEventToAnalytics(SureRunComplianceStateTypes.ProcessUncompliantRunning);
                    ScheduleProcessFixEvent(this);
                }
                else
                {
                    HpLogger.Log.Verbose("There is another instance of this application running. Attaching to it");

                    // If attaching to the other instance fails, nothing watches it, so the member
                    // is marked invalid and a fix is scheduled.
                    if (!WaitForApplicationToStop(_CurrentProcessId))
                    {
                        Status = WatchedMemberStatus.ProcessInInvalidState;
                        PublishEventToAnalytics(SureRunComplianceStateTypes.Unknown);
                        ScheduleProcessFixEvent(this);
                    }
                    else
                    {
                        PublishEventToAnalytics(SureRunComplianceStateTypes.FixedAutomatically);
                    }
                }
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex);
            }
        }

        /// <summary>
        /// Runs on the native wait's thread-pool thread. The work is handed to the parent, which
        /// may defer it, and Name identifies the member.
        /// </summary>
        private void ReceivedProcessStatusChangedEvent(IntPtr lpParameter, bool timerOrWaitFired)
        {
            HpLogger.Log.TraceIn();

            Parent.FixWithPossibleDelay(() => { HandleProcessStatusChangedEvent(lpParameter, timerOrWaitFired); }, Name);

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// This method tries to stop a running instance of the application if it's not compliant in any way (signature or release number).
        /// </summary>
        protected WatchedMemberStatus KillUncompliantProcess()
        {
            // Kills every process whose name matches _NameWithoutExtension, not just
            // _CurrentProcessId. Running is judged by IsProcessRunning. The return value is read
            // back through the Status getter.
            HpLogger.Log.TraceIn();
            try
            {
                if (IsProcessRunning())
                {
                    // This application is running, but is in an invalid state, therefore we need to kill it and start a new instance, or monitor it 
                    // based on our internal policy
                    HpLogger.Log.Verbose("Stopping uncompliant Application " + Name);
                    PublishEventToAnalytics(SureRunComplianceStateTypes.ProcessUncompliantRunning);
                    try
                    {
                        Status = WatchedMemberStatus.WatchedServiceUncompliant_Running;
                        // GetProcessesByName lists matching processes across all sessions on this
                        // machine. An exception from any Kill stops the loop, and the catch then
                        // keeps the Running status.
                        foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcessesByName(_NameWithoutExtension))
                        {
                            proc.Kill();
                        }

                        HpLogger.Log.Verbose("Stopping of Application " + Name + " done");
                        Status = WatchedMemberStatus.WatchedServiceUncompliant_Stopped;
                        PublishEventToAnalytics(SureRunComplianceStateTypes.ProcessUncompliantStopped);
                    }
                    catch (Exception)
                    {
                        HpLogger.Log.Verbose("Failed to stop the Application " + Name);
                        Status = WatchedMemberStatus.WatchedServiceUncompliant_Running;
                    }
                }
                else
                {
                    HpLogger.Log.Verbose("Application " + Name + " is not running. Nothing to fix.");
                }
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex);
                Status = WatchedMemberStatus.ProcessInInvalidState;
            }
            HpLogger.Log.TraceOut();
            return Status;
        }

        /// <summary>
        /// Runs on a separate task. If the application is not running, it can give the application
        /// time to start on its own. It then either restarts it through DoWatchAndFix or attaches
        /// to the running instance, and schedules a retry for unexpected failure results.
        /// </summary>
        public override async Task<WatchAndFixResult> RunWatchAndFixAsync(bool waitBeforeStart, WatchReason watchReason = WatchReason.Normal)
        {
            return await ThreadHelper.StartNewTask(() =>
            {
                WatchAndFixResult ret = WatchAndFixResult.ErrorUnknown;

                if (disposedValue)
                {
                    return WatchAndFixResult.FixSkipped;
                }

                try
                {
                    bool isRunning = IsProcessRunning();
                    if (!isRunning)
                    {
                        if (waitBeforeStart)
                        {
                            // For example, 5 seconds becomes 5000 ms for WaitForApplicationToRun.
                            uint delay = _TimeToWaitForApplicationToRun_s * 1000;
                            HpLogger.Log.Verbose($"Waiting {_TimeToWaitForApplicationToRun_s} seconds for the application to start by itself");
                            int processId;
                            isRunning = ImpersonationHelper.WaitForApplicationToRun(Name, out processId, delay);
                            _CurrentProcessId = processId;
                        }
                    }

                    if (!isRunning)
                    {
                        // Application stopped and we caught it, set this status so we can put it in alert
                        HpLogger.Log.Verbose("Restarting Process " + Name + ".");
                        ret = DoWatchAndFix();
                    }
                    else
                    {
                        HpLogger.Log.Verbose("Application " + Name + " is running. Nothing to fix.");

                        // A running application is reported as fixed even if attaching the exit
                        // wait fails, because the registration result is not checked.
                        WaitForApplicationToStop(_CurrentProcessId);
                        Status = WatchedMemberStatus.AllGood;
                        ret = WatchAndFixResult.Fixed;
                        PublishEventToAnalytics(SureRunComplianceStateTypes.FixedAutomatically);
                    }

                    // Fixed and skipped need no follow-up. Postponed, invalid-executable and
                    // cannot-be-watched results are handled elsewhere: by killing, by
                    // CannotRepair, or by the unstable queue. Any other result gets a retry.
                    switch (ret)
                    {
                        case WatchAndFixResult.Fixed:
                        case WatchAndFixResult.FixSkipped:
                            break;

                        default:
                            switch (ret)
                            {
                                case WatchAndFixResult.FixPostponed:
                                case WatchAndFixResult.ErrorInvalidExecutable:
                                case WatchAndFixResult.ErrorApplicationCanNotBeWatched:
                                    break;

                                default:
                                    PublishEventToAnalytics(SureRunComplianceStateTypes.FailedToFix);
                                    // Waiting on an event that is never set, with a 5000 ms
                                    // timeout, gives a 5-second blocking pause before the retry is
                                    // scheduled.
                                    new ManualResetEventSlim(false).Wait(5000);
                                    ScheduleProcessFixEvent(this);
                                    break;
                            }
                            break;
                    }

                }

                catch (Exception ex)
                {
                    // An exception returns whatever ret held at that point, which is ErrorUnknown
                    // if it came before a result was set, and no retry is scheduled.
                    PublishEventToAnalytics(SureRunComplianceStateTypes.FailedToFix);
                    HpLogger.Log.Exception(ex);
                }

                return ret;

            });
        }

        /// <summary>
        /// Disposed items are skipped. When the parent forbids fixes only the observe-only pass
        /// runs, which never starts or kills anything.
        /// </summary>
        public override WatchAndFixResult DoWatchAndFix(WatchReason watchReason = WatchReason.Normal)
        {
            if (disposedValue)
            {
                return WatchAndFixResult.FixSkipped;
            }

            if (!Parent.MembersAllowedToFix)
            {
                return WatchOnly(watchReason);
            }

            return InternalDoWatchAndFix(watchReason);
        }

        /// <summary>
        /// Returns Fixed when no session is active, or when the process is running and passes
        /// validation. Otherwise it returns FixSkipped and the member is set to UnderRecovery.
        /// </summary>
        private WatchAndFixResult WatchOnly(WatchReason watchReason = WatchReason.Normal)
        {
            HpLogger.Log.TraceIn();

            // Set a default value. It will be changed if an error occurs.
            var ret = WatchAndFixResult.FixSkipped;

            if (ImpersonationHelper.IsAnySessionActive())
            {
                if (IsProcessRunning())
                {
                    HpLogger.Log.Verbose(Name + " is running, checking if the process is valid");
                    if (ValidateProcess())
                    {
                        HpLogger.Log.Verbose(Name + " is running and is valid, setting status to: AllGood");
                        Status = WatchedMemberStatus.AllGood;
                        ret = WatchAndFixResult.Fixed;
                        PublishEventToAnalytics(SureRunComplianceStateTypes.FixedAutomatically);
                    }
                }
            }
            else
            {
                HpLogger.Log.Verbose("Nothing to fix here once session ID is -1.");
                Status = WatchedMemberStatus.AllGood;
                ret = WatchAndFixResult.Fixed;
            }

            if (ret == WatchAndFixResult.FixSkipped)
            {
                Status = WatchedMemberStatus.UnderRecovery;
                // The analytics state is mapped from the result, so it matches what
                // InternalDoWatchAndFix would report for the same result.
                PublishEventToAnalytics(SureRunComplianceStateTypeFromWatchAndFixResult.ToSureRunComplianceState(ret));
            }

            HpLogger.Log.TraceOut();
            return ret;
        }

        /// <summary>
        /// Kills every running instance and returns FixPostponed, a result RunWatchAndFixAsync does
        /// not retry.
        /// </summary>
        protected WatchAndFixResult HandleUncompliantApplication()
        {
            int processId;
            ImpersonationHelper.GetActiveProcessIdByName(Name, out processId, Path, Publisher);
            _CurrentProcessId = processId;

            KillUncompliantProcess();
            return WatchAndFixResult.FixPostponed;
        }

        /// <summary>
        /// Checks run in order: active session, parent dependencies, binary validation, running
        /// state, watchability, then start and attach. Each failure returns early with its own
        /// result.
        /// </summary>
        private WatchAndFixResult InternalDoWatchAndFix(WatchReason watchReason = WatchReason.Normal)
        {
            HpLogger.Log.TraceIn();
            bool reportFixedAutomatically = false;

            if (!ImpersonationHelper.IsAnySessionActive())
            {
                HpLogger.Log.Verbose("Nothing to fix here once session ID is -1.");
                Status = WatchedMemberStatus.AllGood;
                return WatchAndFixResult.Fixed;
            }
            if (!Parent.AreProcessDependenciesCompliant())
            {
                // The parent is told whether this application is being force-quit because its
                // dependencies are not compliant. The second call below clears that flag.
                Parent.ReportForcedQuitApplicationItem(_NameWithoutExtension, true);
                return HandleUncompliantApplication();
            }

            Parent.ReportForcedQuitApplicationItem(_NameWithoutExtension, false);

            WatchAndFixResult ret;

            // With no known process id, validation checks the configured Path binary before
            // anything is started from it.
            if (!ValidateProcess())
            {
                KillUncompliantProcess();
                // The error is reported only on the transition into CannotRepair, so repeated
                // passes do not raise repeated notifications.
                if (Status != WatchedMemberStatus.CannotRepair)
                {
                    ReportError(WatchedMemberStatus.CannotRepair);
                }
                Status = WatchedMemberStatus.CannotRepair;
                Details = WatchedMemberDetails.CannotRepairDetails;
                if (Parent != null)
                {
                    DetailsParams = new object[] { Parent.Description };
                }
                return WatchAndFixResult.ErrorInvalidExecutable;
            }
            else
            {
                if (!IsProcessRunning())
                {
                    // Signature validation passed so check if it is OK to monitor this application
                    if (!CanMemberBeWatched())
                    {
                        ret = WatchAndFixResult.ErrorApplicationCanNotBeWatched;

                        Status = WatchedMemberStatus.WatcherUnregistered;

                        // Enqueue member to the unstable members list
                        WatchedItemHandler.Instance.EnqueueUnstableMember(this);
                    }
                    else
                    {
                        HpLogger.Log.Verbose(Name + " is NOT running, Starting application.");

                        int startedProcessId;
                        // Starts Path with Arguments as the active session's user. The new process
                        // id is kept so the exit wait and later checks use it.
                        bool started = ImpersonationHelper.RunAsActiveSessionUser(Path, Arguments, Name, out startedProcessId);
                        _CurrentProcessId = startedProcessId;
                        if (started)
                        {
                            HpLogger.Log.Verbose("Process " + Name + " successfully started, setting status to: AllGood");
                            Status = WatchedMemberStatus.AllGood;

                            // Attaching right after start also detects an instance that exited
                            // immediately, because opening the process handle then fails.
                            if (WaitForApplicationToStop(_CurrentProcessId))
                            {
                                HpLogger.Log.Verbose(Name + " is running and is valid, setting status to: AllGood");
                                Status = WatchedMemberStatus.AllGood;
                                ret = WatchAndFixResult.Fixed;
                                Parent.SendConditionalNotificationAppToast("ProcessRestarted", _ShouldSendToastNotification, Parent.Description);
                                if (_ShouldSendToastNotification)
                                {
                                    LogMessage.ApplicationSuccessfullyRestarted(Parent.Description, Name);
                                }
                                Parent.IncrementFixCount();
                            }
                            else
                            {
                                int runningProcessId;
                                ImpersonationHelper.GetActiveProcessIdByName(Name, out runningProcessId, Path, Publisher);

                                // Seems not, check for errors.
                                if (runningProcessId == _CurrentProcessId)
                                {
                                    ReportError(WatchedMemberStatus.ProcessMonitoringFailed);
                                    ret = WatchAndFixResult.ErrorApplicationCanNotBeWatched;
                                }
                                else
                                {
                                    ReportError(WatchedMemberStatus.ProcessCrashedAfterRestart);
                                    ret = WatchAndFixResult.ErrorStartFailed;
                                }
                            }
                        }
                        else
                        {
                            ReportError(WatchedMemberStatus.ProcessCouldNotStart);
                            ret = WatchAndFixResult.ErrorStartFailed;
                        }
                    }
                }
                else
                {
                    HpLogger.Log.Verbose(Name + " is running and is valid, setting status to: AllGood");
                    Status = WatchedMemberStatus.AllGood;
                    ret = WatchAndFixResult.Fixed;
                    // An already running, valid application is reported as FixedAutomatically
                    // instead of the state mapped from Fixed.
                    reportFixedAutomatically = true;
                }
            }

            if (ret != WatchAndFixResult.Fixed)
            {
                HpLogger.Log.Verbose("Application " + Name + " could not be fixed. REASON=" + ret.ToString());
            }
            SureRunComplianceStateTypes retSureRunComplianceState = reportFixedAutomatically ? SureRunComplianceStateTypes.FixedAutomatically : SureRunComplianceStateTypeFromWatchAndFixResult.ToSureRunComplianceState(ret);
            PublishEventToAnalytics(retSureRunComplianceState);
            HpLogger.Log.TraceOut();
            return ret;
        }

        /// <summary>
        /// Logs a restart failure when messages are enabled, sets the given status, and asks the
        /// parent to decide about a failure toast.
        /// </summary>
        private void ReportError(WatchedMemberStatus status)
        {
            if (_ShouldSendToastNotification)
            {
                LogMessage.ApplicationFailToRestart(Parent.Description, Name);
            }
            Status = status;
            Parent.SendConditionalNotificationAppToast("ProcessCouldNotBeRestarted", _ShouldSendToastNotification,
                Parent.Description);
        }

        /// <summary>
        /// Returns true unless the lookup reports session enumeration as not operational. As a side
        /// effect it refreshes _CurrentProcessId, and an exception gives false.
        /// </summary>
        public override bool CanMemberBeWatched()
        {
            bool ret = false;

            try
            {
                int processId;
                GetProcessIdByNameResult getProcessIdResult = ImpersonationHelper.GetActiveProcessIdByName(Name, out processId, Path, Publisher);
                _CurrentProcessId = processId;
                //if WtsEnumerateSessions API error, getting info from NON-WTS method. Return ret as true if NON-WTS works
                if (getProcessIdResult != GetProcessIdByNameResult.WtsNotOperational)
                {
                    ret = true;
                }

            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex);
            }
            return ret;
        }

        /// <summary>
        /// Compares configuration only: identity, arguments, original file name, wait time and the
        /// shutdown flag. Runtime state such as the process id, handles and status is ignored.
        /// </summary>
        private static bool AreApplicationItemsEqual(ApplicationItem a, ApplicationItem b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a is null || b is null)
            {
                return false;
            }

            return (a.Name == b.Name && a.Path == b.Path && a.Publisher == b.Publisher && a.Arguments == b.Arguments &&
                    a.IsNamedPipeClient == b.IsNamedPipeClient && a._OriginalFileName == b._OriginalFileName &&
                    a._TimeToWaitForApplicationToRun_s == b._TimeToWaitForApplicationToRun_s &&
                    a.WaitForShutdownBeforeFix == b.WaitForShutdownBeforeFix);
        }

        public override bool Equals(object obj)
        {
            // Any object that is not an ApplicationItem becomes null here and compares unequal.
            return AreApplicationItemsEqual(this, obj as ApplicationItem);
        }

        public override int GetHashCode()
        {
            // Combines the same fields Equals compares, so equal items produce equal hash codes.
            return Name.GetHashCode() ^ Path.GetHashCode() ^ Publisher.GetHashCode() ^ Arguments.GetHashCode() ^
                   IsNamedPipeClient.GetHashCode() ^ _OriginalFileName.GetHashCode() ^
                   _TimeToWaitForApplicationToRun_s.GetHashCode() ^ WaitForShutdownBeforeFix.GetHashCode();
        }

        public static bool operator ==(ApplicationItem a, ApplicationItem b)
        {
            return AreApplicationItemsEqual(a, b);
        }

        public static bool operator !=(ApplicationItem a, ApplicationItem b)
        {
            // Defined through ==, so both operators share the null and reference handling in
            // AreApplicationItemsEqual.
            return !(a == b);
        }

        protected virtual void TryStartApplicationEvenIfCantBeWatched()
        {
            // Make optional implementation for the process items
            // Base implementation is left empty intentionally
        }

        /// <summary>
        /// Marks the member unregistered and closes the exit wait before dropping the delegate, so
        /// no native callback can use a released function pointer.
        /// </summary>
        public override void UnRegisterForChangeNotifications()
        {
            HpLogger.Log.TraceIn();
            IsRegisteredForChangeNotifications = false;
            Status = WatchedMemberStatus.WatcherUnregistered;
            HpLogger.Log.Verbose("Stopping Event Watcher for " + Name);
            CloseWaitHandle();

            _ChangeDelegate = null;
            _NotifyCallback = IntPtr.Zero;
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// FailedToFix is reported only when the kill left the process running or an exception put
        /// the member in an invalid state.
        /// </summary>
        protected void SendToAnalyticsResultFromTryingToKillUncompliantApplication(WatchedMemberStatus status)
        {
            // For the exceed response, sent the analytics event for Process failing to fix
            if (status == WatchedMemberStatus.WatchedServiceUncompliant_Running || status == WatchedMemberStatus.ProcessInInvalidState)
            {
                PublishEventToAnalytics(SureRunComplianceStateTypes.FailedToFix);
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, so a failed publish never interrupts a watch or fix
        /// path.
        /// </summary>
        private void PublishEventToAnalytics(SureRunComplianceStateTypes sureRunComplianceStateTypes)
        {
            HpLogger.Log.TraceIn();
            try
            {
                // The original file name is sent only with InvalidOriginalFileName events. All
                // other events carry an empty string.
                var originalFileName = sureRunComplianceStateTypes ==
                                       SureRunComplianceStateTypes.InvalidOriginalFileName
                    ? _OriginalFileName : string.Empty;
                AnalyticsComplianceHelper.SendApplicationEventAsync(sureRunComplianceStateTypes, Parent.Guid.ToString(),
                    Parent.Description, Name, originalFileName);
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex);
            }
            finally
            {
                HpLogger.Log.TraceOut();
            }
        }

        #endregion
    }
}
