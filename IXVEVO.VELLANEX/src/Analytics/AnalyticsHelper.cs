/*
 * Lazily builds one AnalyticsCore per helper, registers the data class of the first event with it,
 * and sends events either on the caller's thread or on a background task. A failed registration or
 * any exception drops the core, so the next send rebuilds it through Setup. Logging is turned off
 * after a failed registration and back on after a successful one, so repeated registration
 * failures are reported only once.
 */
using IXVEVO.Analytics.Emitters;
using IXVEVO.VELLANEX.Analytics.DataClasses;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Util;
using System;

namespace IXVEVO.VELLANEX.Analytics
{
    public class AnalyticsHelper<T> where T : SureRunBaseDataClass
    {
        private AnalyticsCore analyticsCore;
        private readonly object analyticsCoreLocker = new object();

        private bool _loggingEnabled = true;

        private bool loggingEnabled
        {
            get => _loggingEnabled;
            set
            {
                if (_loggingEnabled != value)
                {
                    if (analyticsCore != null)
                        analyticsCore.LoggingEnabled = value;

                    _loggingEnabled = value;
                }
            }
        }

        public bool SendEvent(T dataClass)
        {
            bool retValue = true;

            lock (analyticsCoreLocker)
            {
                try
                {
                    Setup(dataClass);

                    var result = analyticsCore?.Send(dataClass);
                    // A null core after a failed Setup gives a null result, which is not Success,
                    // so false is returned.
                    if (result != AnalyticsResult.Success)
                    {
                        retValue = false;
                    }
                }
                catch
                {
                    // Dropping the core makes Setup create and register a fresh session on the
                    // next call.
                    analyticsCore = null;
                    retValue = false;
                }
            }

            return retValue;
        }

        public void SendEventAsync(T dataClass)
        {
            ThreadHelper.StartNewTask(() =>
            {
                // This lock is static and shared by every AnalyticsHelper with the same T, so
                // background sends run one at a time.
                lock (analyticsSendLocker)
                {
                    try
                    {
                        Setup(dataClass);

                        analyticsCore?.Send(dataClass);
                    }
                    catch
                    {
                        analyticsCore = null;
                    }                    
                }
            });
        }

        private void Setup(T dataClass)
        {
            lock (analyticsCoreLocker)
            {
                // SendEvent already holds this lock when it calls Setup; Monitor locks are
                // reentrant, so the nested lock does not block.
                if (analyticsCore != null)
                    return;

                // The Id from the data class's DataClassInfo attribute is passed as the core's
                // appVersion argument.
                analyticsCore = new AnalyticsCore(dataClass.GetDataClassId(), loggingEnabled);
                var registerResult = analyticsCore.RegisterDataClass(dataClass);

                if (registerResult == AnalyticsResult.Success)
                {
                    loggingEnabled = true;
                    return;
                }

                if (loggingEnabled)
                {
                    HpLogger.Log.Exception(new AnalyticsException($@"DataClass {dataClass.GetType()} was not registered. Registration Status: {registerResult}"), @"HPSureRun Exception");
                }

                // Turned off before the core is cleared, and later rebuild attempts then run
                // without logging until one registers successfully.
                loggingEnabled = false;
                analyticsCore = null;
            }
        }

        private static object analyticsSendLocker = new object();
    }
}
