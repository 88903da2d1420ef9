using IXVEVO.VELLANEX.Analytics.DataClasses;
using IXVEVO.VELLANEX.Analytics.DataClasses.Enums;
using IXVEVO.VELLANEX.Analytics.DataClasses.Resources;
using IXVEVO.VELLANEX.Util;
using System;

namespace IXVEVO.VELLANEX.Analytics
{
    /// <summary>
    /// Encapsulates common routines for sending sureRun activity data to Analytics/RDC portal
    /// </summary>
    public static class AnalyticsActivityHelper
    {
        /// <summary>
        /// One shared helper serves every event type, because all payloads are
        /// SureRunActivityDataClass; it is created once per AppDomain by the static constructor.
        /// </summary>
        static AnalyticsHelper<SureRunActivityDataClass> analyticsHelper;

        /// <summary>
        /// Static initialization of AnalyticsHelper
        /// </summary>
        static AnalyticsActivityHelper()
        {
            // Runs before the first send. If this constructor throws, the type becomes unusable
            // and every later call raises TypeInitializationException.
            analyticsHelper = new AnalyticsHelper<SureRunActivityDataClass>();
        }

        /// <summary>
        /// Generates a lifecycle event and initializes the appropriate analytic payload before sending
        /// </summary>
        public static bool SendLifecycleEvent(SureRunActivityDataClassLifecycleStateTypes eventType, params string[] optionalParameters)
        {
            // DateTime.Now stamps local time when the payload is built, not when it is delivered.
            // Name and Level both derive from the same enum value, so an event's severity follows
            // from its state type.
            return SendEvent(new SureRunActivityDataClass() {DateTime = DateTime.Now, Type = SureRunActivityDataClassTypes.Lifecycle, Name= eventType.ToAnalyticsDisplayName(), Level= SureRunActivityStateLogLevel.GetAnalyticsLogLevel(eventType) },  optionalParameters);
        }

        /// <summary>
        /// Generates a security event and initializes the appropriate analytic payload before sending
        /// </summary>
        public static bool SendSecurityEvent(SureRunActivityDataClassSecurityStateTypes eventType, params string[] optionalParameters)
        {
            // Same shape as the lifecycle payload; only Type and the enum family differ, so field
            // changes must be kept in step across all six builders.
            return SendEvent(new SureRunActivityDataClass() { DateTime = DateTime.Now, Type = SureRunActivityDataClassTypes.Security, Name = eventType.ToAnalyticsDisplayName(), Level = SureRunActivityStateLogLevel.GetAnalyticsLogLevel(eventType) }, optionalParameters);
        }

        /// <summary>
        /// Generates a activation event and initializes the appropriate analytic payload before sending
        /// </summary>
        public static bool SendActivationEvent(SureRunActivityDataClassActivationStateTypes eventType, params string[] optionalParameters)
        {
            // Omitting optionalParameters passes an empty array, not null, to SetParameters.
            return SendEvent(new SureRunActivityDataClass() { DateTime = DateTime.Now, Type = SureRunActivityDataClassTypes.Activation, Name = eventType.ToAnalyticsDisplayName(), Level = SureRunActivityStateLogLevel.GetAnalyticsLogLevel(eventType) }, optionalParameters);
        }

        /// <summary>
        /// Generates a lifecycle event and initializes the appropriate analytic payload before sending
        /// </summary>
        public static void SendLifecycleEventAsync(SureRunActivityDataClassLifecycleStateTypes eventType, params string[] optionalParameters)
        {
            // The timestamp is taken here on the caller's thread, so background delivery does not
            // shift the recorded time.
            SendEventAsync(new SureRunActivityDataClass() { DateTime = DateTime.Now, Type = SureRunActivityDataClassTypes.Lifecycle, Name = eventType.ToAnalyticsDisplayName(), Level = SureRunActivityStateLogLevel.GetAnalyticsLogLevel(eventType) }, optionalParameters);
        }

        /// <summary>
        /// Generates a security event and initializes the appropriate analytic payload before sending
        /// </summary>
        public static void SendSecurityEventAsync(SureRunActivityDataClassSecurityStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunActivityDataClass() { DateTime = DateTime.Now, Type = SureRunActivityDataClassTypes.Security, Name = eventType.ToAnalyticsDisplayName(), Level = SureRunActivityStateLogLevel.GetAnalyticsLogLevel(eventType) }, optionalParameters);
        }

        /// <summary>
        /// Generates a activation event and initializes the appropriate analytic payload before sending
        /// </summary>
        public static void SendActivationEventAsync(SureRunActivityDataClassActivationStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunActivityDataClass() { DateTime = DateTime.Now, Type = SureRunActivityDataClassTypes.Activation, Name = eventType.ToAnalyticsDisplayName(), Level = SureRunActivityStateLogLevel.GetAnalyticsLogLevel(eventType) }, optionalParameters);
        }

        /// <summary>
        /// Generic send of an activity payload based on optional set of parameters based on context of activity
        /// </summary>
        private static bool SendEvent<T>(T dataClass, params string[] optionalParameters) where T : SureRunActivityDataClass
        {
            dataClass?.SetParameters(optionalParameters);
            // Returns false, rather than throwing, when no helper instance is set; the result is
            // true only when the helper reports that delivery succeeded.
            return analyticsHelper?.SendEvent(dataClass)??false;
        }

        /// <summary>
        /// Generic send of an activity payload based on optional set of parameters based on context of activity
        /// </summary>
        private static void SendEventAsync<T>(T dataClass, params string[] optionalParameters) where T : SureRunActivityDataClass
        {
            dataClass?.SetParameters(optionalParameters);
            // Fire-and-forget: the caller gets no delivery result, and a missing helper makes this
            // a silent no-op.
            analyticsHelper?.SendEventAsync(dataClass);
        }
    }
}
