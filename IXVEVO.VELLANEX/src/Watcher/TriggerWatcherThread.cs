using System;
using System.Threading;

using IXVEVO.VELLANEX.CuratedSetting;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Util;
using IXVEVO.VELLANEX.Watcher.Helper;

using NativeMethods = IXVEVO.VELLANEX.Helper.NativeMethods;
using IXVEVO.VELLANEX.Generic_Service;

#region ReSharper
// ReSharper disable UnusedMember.Local
#endregion

namespace IXVEVO.VELLANEX.Watcher
{
    /// <summary>
    /// Runs ExecuteCommand on a background thread every interval. Subclasses drive it through
    /// Start, WaitMore, WaitForever and Stop.
    /// </summary>
    internal abstract class TriggerWatcherThread : IDisposable
    {
        #region Attributes
        /// <summary>
        /// Indicates current Running queue/thread
        /// </summary>
        private bool _Running; 
        private int _IntervalChecker = -1;
		
        /// <summary>
        /// Once Stop command is sent, the caller thread uses this ManualResetEvent to ask the queue/thread to stop and then is blocked waiting for the queue/thread
        /// </summary>
        private ManualResetEvent _ThreadCallerEvent; 
        /// <summary>
        /// Getting feedback that queue/thread were stopped or just waking it up
        /// </summary>
        private ManualResetEvent _ThreadCheckerEvent; 
        #endregion

        #region Methods
        /// <summary>
        /// Start the background worker thread with the given interval in seconds
        /// </summary>
        protected void Start(int interval)
        {
            HpLogger.Log.TraceIn();

            // Zero means the thread should not run. The interval is given in seconds and stored in
            // milliseconds, so 30 becomes 30000.
            if (interval == 0)
                interval = -1;

            // Calling again with the same interval changes nothing.
            if (_IntervalChecker != interval * 1000)
            {
                _IntervalChecker = interval * 1000;

                if (_Running)
                {
                    HpLogger.Log.Verbose("TriggerWatcherThread is already Running");
                    if (interval == -1)
                    {
                        Stop();
                        HpLogger.Log.Verbose("TriggerWatcherThread: asked to stop");
                    }
                    else
                    {
                        // The running thread reads the new interval on its next loop, after its
                        // current wait ends. The Reset clears any pending wake-up.
                        _ThreadCheckerEvent?.Reset();
                        HpLogger.Log.Verbose("Updating information regarding the wait interval");
                    }
                }
                else
                {
                    if (interval > -1)
                    {
                        // This is set before the thread starts so that its loop does not exit at
                        // once.
                        _Running = true;

                        // The checker event starts signaled, so the first wait returns immediately
                        // and only loops again. The first command therefore runs after one full
                        // interval, not at start. The events of an earlier run are released first.
                        _ThreadCheckerEvent?.Dispose();
                        _ThreadCallerEvent?.Dispose();
                        _ThreadCheckerEvent = new ManualResetEvent(true);
                        _ThreadCallerEvent = new ManualResetEvent(false);

                        HpLogger.Log.Verbose("Starting background working thread");
                        ThreadHelper.BeginBackground(ServiceWorkerThread);
                    }
                    else
                    {
                        HpLogger.Log.Verbose("Not starting the thread due to interval value");
                    }
                }
            }
            else
            {
                HpLogger.Log.Verbose("The new value for interval is the same as actual. Not changing thread behavior");
            }

            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Sets the wait in milliseconds, then wakes the thread so it starts a new wait with that
        /// length. The next command runs secondsToWait seconds later.
        /// </summary>
        protected void WaitMore(int secondsToWait)
        {
            _IntervalChecker = secondsToWait * 1000;
            ThreadHelper.StartNewTask(() => { return _ThreadCheckerEvent?.Set(); });
        }
        protected void WaitForever()
        {
            // A timeout of -1 makes the wait infinite, so no command runs until WaitMore or Stop
            // wakes the thread.
            _IntervalChecker = -1;
            ThreadHelper.StartNewTask(() => { return _ThreadCheckerEvent?.Set(); });
        }

        /// <summary>
        /// Stop the background worker thread
        /// </summary>
        protected void Stop()
        {
            HpLogger.Log.TraceIn();
            _Running = false;
            // A later Start with the earlier interval then starts the thread again.
            _IntervalChecker = -1;
            HpLogger.Log.Verbose("Before Setting _ThreadStopEvent");
            _ThreadCheckerEvent?.Set();
           

            HpLogger.Log.Verbose("Waiting indefinitely for Agent Updater thread to die");
            // Waits at most one second for the worker to confirm it has exited. Stop returns after
            // that even if it has not.
            _ThreadCallerEvent?.WaitOne(1000);
            HpLogger.Log.Verbose("AgentUpdateWatcher thread is dead - continuing");
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// ServiceCommand Watcher thread
        /// </summary>
        /// <param name="state"></param>
        private void ServiceWorkerThread(object state)
        {

            HpLogger.Log.TraceIn();

            try
            {
                while (_Running)
                {
                    HpLogger.Log.Verbose($"Going to sleep for {_IntervalChecker} ms");

                    // When the event is signaled, the loop resets it and re-reads the interval.
                    // Only a timeout runs the command, and a stop skips the wait.
                    if (!_Running || _ThreadCheckerEvent.WaitOne(_IntervalChecker))
                    {
                        //if we got here, it means that we pulsed event or signaled it or set it, resulting in a waked up thread
                        _ThreadCheckerEvent.Reset();
                    }
                    else
                    {
                        //only after sleeping, interval seconds, we got here
						ThreadHelper.StartNewTask(delegate
                        {
                            HpLogger.Log.Verbose("Waking up... Executing main function information");
                            try
                            {
                                ExecuteCommand();
                            }
                            catch (Exception ex)
                            {
                                HpLogger.Log.Exception(ex, "HPSureRun Exception");
                            }
                        });
                    }
                }

                HpLogger.Log.Verbose("Before signalling _ThreadCallerEvent");
                // This releases the wait in Stop.
                _ThreadCallerEvent.Set();
                HpLogger.Log.Verbose("After signalling _ThreadCallerEvent");
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex, "HPSureRun Exception");
            }
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Execute the command for processing the outstanding commands
        /// </summary>
        protected abstract void ExecuteCommand();

        /// <summary>
        /// Only the explicit Dispose path stops the thread and releases the events, and only once
        /// the worker has confirmed its exit; otherwise they are left to the collector. The
        /// finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
				// Stop Threads
                Stop();

                if (_ThreadCallerEvent == null || _ThreadCallerEvent.WaitOne(0))
                {
                    _ThreadCallerEvent?.Dispose();
                    _ThreadCheckerEvent?.Dispose();
                    // A wake-up from WaitMore or WaitForever still pending then finds no event.
                    _ThreadCheckerEvent = null;
                }
            }

            // No unmanaged code to clean up...
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TriggerWatcherThread() // Finalizer - use C# destructor syntax for finalization code.
        {
            Dispose(false);
        }
        #endregion
    }
}
// ReSharper restore UnusedMember.Local
