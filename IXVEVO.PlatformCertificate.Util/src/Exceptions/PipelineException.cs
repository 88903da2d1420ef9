using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// Pipeline orchestration exception. Filtered from UI prompts of "please contact IXVEVO Support".
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class PipelineException : PlatCertException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PipelineException"/> class.
        /// </summary>
        /// <param name="errorCode">Pipeline-specific error code.</param>
        /// <param name="message">Error message describing the pipeline failure.</param>
        /// <param name="innerException">Inner exception that caused the pipeline failure.</param>
        /// <remarks>
        /// Pipeline exceptions are filtered from typical "contact IXVEVO Support" prompts
        /// in UI and reporting systems.
        /// </remarks>
        public PipelineException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// Creates a pipeline exception for a specific step failure.
        /// </summary>
        /// <param name="stepName">The name of the pipeline step that failed.</param>
        /// <param name="inner">The inner exception that caused the failure.</param>
        /// <returns>A new <see cref="PipelineException"/> with formatted error message.</returns>
        public static PipelineException StepFailed(string stepName, Exception inner)
        {
            // The message is an ErrorInstance JSON string, so GetErrorMessage and GetErrorInstance
            // can parse the step detail back out of it.
            return new PipelineException(
                (int)ErrorCodes.PipelineStepFailed,
                CreateErrorInstanceMessage(
                    ErrorCodes.PipelineStepFailed,
                    $"Pipeline step '{stepName}' failed: {inner.GetInnermostMessage()}"),
                inner)
            {
                OpCode = InternalErrorOpCodes.PipelineStepFailureOperation, // pipeline execution/orchestration
                ManagementId = PlatCertManagementId.PlatCertInternalFailure
            };
        }

    }
}
