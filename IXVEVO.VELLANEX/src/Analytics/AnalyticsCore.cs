/*
 * Wraps one AnalyticsSession, created in the constructor for an RPC emitter, and makes every send
 * depend on the user's data-processing consent. Send checks consent through GetConsent, collects
 * the event into the session, and flushes it with SendEvents only if collection succeeded. Dispose
 * flushes once more. AnalyticsHelper registers the data class before its first Send, and the
 * LoggingEnabled flag it sets silences the verbose and warning output here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Analytics.Consent;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Emitters;
using IXVEVO.Analytics.Session;
using IXVEVO.VELLANEX.Helper;
using IXVEVO.VELLANEX.Logger;

namespace IXVEVO.VELLANEX.Analytics
{
    public class AnalyticsCore : IDisposable
    {
        /// <summary>
        /// Remembers the last consent result so that repeated identical failures are logged only
        /// once; because it starts at GenericError, a first GenericError failure is not logged
        /// either.
        /// </summary>
        private AnalyticsResult lastConsentResult = AnalyticsResult.GenericError;

        public AnalyticsSession AnalyticsSession { get; set; }

        public bool LoggingEnabled { get; set; }

        public AnalyticsCore(string appVersion, bool loggingEnabled = true)
        {
            this.LoggingEnabled = loggingEnabled;
            this.AnalyticsSession = new AnalyticsSession(
                "IXVEVO Sure Run",
                appVersion,
                DataEmitterType.RPC,
                "",
                "initiated_default_setting");
        }

        /// <summary>
        /// Consent counts only when a consent object exists and its ProcessData flag is set; a null
        /// session or failed lookup yields false.
        /// </summary>
        private bool HasConsent()
        {
            ConsentObject currentConsentObject = this.GetConsent();
            return currentConsentObject != null && currentConsentObject.ProcessData;
        }

        private ConsentObject GetConsent()
        {
            ConsentObject currentConsent = null;
            AnalyticsResult consentResult = AnalyticsResult.GenericError;

            if (this.AnalyticsSession != null)
            {
                consentResult = this.AnalyticsSession.GetConsent(out currentConsent);
            }

            // Warns only when the failure code differs from the previous call: GenericError
            // followed by GenericError logs nothing, while a switch to another code logs once.
            if (consentResult != AnalyticsResult.Success && this.LoggingEnabled)
            {
                if (consentResult != this.lastConsentResult)
                {
                    HpLogger.Log.Warning(@"Error calling GetConsent. Return code: " + consentResult + " .", LogEventID.EventId3413, false);
                }
            }

            // Stored even on success, so a failure that follows a success is logged again.
            this.lastConsentResult = consentResult;

            return currentConsent;
        }

        private AnalyticsResult SetConsent(ProcessingPermissions permissions)
        {
            AnalyticsResult result = AnalyticsSession.SetConsent(permissions);

            if (this.LoggingEnabled)
            {
                HpLogger.Log.Verbose(@"SetConsent result = " + result);
            }

            return result;
        }

        /// <summary>
        /// Registers the runtime type of the instance, not T, so a subclass passed as its base type
        /// registers the subclass.
        /// </summary>
        public AnalyticsResult RegisterDataClass<T>(T dataClass) where T : BaseDataClass
        {
            AnalyticsResult result = AnalyticsSession.RegisterDataClass(dataClass.GetType());

            if (this.LoggingEnabled)
            {
                HpLogger.Log.Verbose($@"Result for registering class {dataClass.GetType()} is {result}.");
            }

            return result;
        }

        /// <summary>
        /// Groups by runtime type and registers the first of each group, so [A, A, B] registers A
        /// and B once each; the per-type results are discarded.
        /// </summary>
        public void RegisterDataClass<T>(List<T> dataClass) where T : BaseDataClass
        {
            foreach(var group in dataClass.GroupBy(a => a.GetType()))
            {
                RegisterDataClass(group.First());
            }
        }

        public AnalyticsResult CollectEvent<T>(T dataClass) where T : BaseDataClass
        {
            AnalyticsResult result = AnalyticsSession.CollectEvent(dataClass);

            if (this.LoggingEnabled)
            {
                HpLogger.Log.Verbose(@"CollectEvent result = " + result);
            }

            return result;
        }

        /// <summary>
        /// Returns UnableToSetConsentForManagedDevice when consent is still missing after the
        /// retries. Otherwise it returns the CollectEvent result if collection failed, else the
        /// SendEvents result.
        /// </summary>
        public AnalyticsResult Send<T>(T dataClass) where T : BaseDataClass
        {
            AnalyticsResult result = AnalyticsResult.GenericError;

            // The predicate marks false as a result to retry, so a failing consent check is
            // repeated through CommandRetrier, with 2 and 300 as its retry arguments, before
            // giving up.
            bool hasConsent = new CommandRetrier<bool>()
                .TryWithDelay(() => this.HasConsent(), a => a == false, 2, 300);

            if (!hasConsent)
            {
                result = AnalyticsResult.UnableToSetConsentForManagedDevice;

                if (this.LoggingEnabled)
                {
                    LogMessage.NoConsentWasGivenForAnalyticsCollectData();
                }
                    
            }
            else
            {
                result = this.CollectEvent(dataClass);

                if (result == AnalyticsResult.Success)
                {
                    result = this.SendEvents();
                }
                if (this.LoggingEnabled)
                {
                    HpLogger.Log.Verbose($"Send result = " + result);
                }
            }

            return result;
        }

        private AnalyticsResult SendEvents()
        {
            return this.AnalyticsSession.SendEvents();
        }

        /// <summary>
        /// Flushes any collected events on disposal; the result is ignored.
        /// </summary>
        public void Dispose()
        {
            this.SendEvents();
        }
    }
}
