using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Util.Exceptions;

namespace IXVEVO.PlatformCertificate.Client.Pipeline
{
    /// <summary>
    /// Orchestrates execution of an ordered sequence of <see cref="IPipelineStep"/> instances.
    /// Each step runs in sequence. If a step marks the context as completed successfully, execution stops
    /// and the pipeline returns. <see cref="PlatCertException"/> instances propagate to the caller unchanged;
    /// any other exception is wrapped in a <see cref="PipelineException"/>.
    /// </summary>
    public class PlatCertPipeline
    {
        private readonly List<IPipelineStep> _steps;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        /// Initializes a new pipeline instance with an empty steps list.
        /// Steps must be added via <see cref="AddStep"/> before calling <see cref="ExecuteAsync"/>.
        /// </summary>
        /// <param name="logger">
        /// Optional logger adapter. Defaults to <see cref="NullLoggerAdapter"/> when omitted.
        /// </param>
        public PlatCertPipeline(ILoggerAdapter? logger = null)
        {
            // An empty list is allowed; ExecuteAsync then logs start and completion and does
            // nothing else.
            _steps = new List<IPipelineStep>();
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <summary>
        /// Adds a step to the pipeline. Steps execute in the order they are added.
        /// </summary>
        public PlatCertPipeline AddStep(IPipelineStep step)
        {
            _steps.Add(step);
            return this; // for fluent chaining
        }

        /// <summary>
        /// Executes all registered steps in order against the provided <paramref name="context"/>.
        /// </summary>
        public async Task ExecuteAsync(PipelineContext context)
        {
            _logger.Information("Starting platform certificate pipeline processing ({StepCount} steps total)", _steps.Count);

            foreach (var step in _steps)
            {
                _logger.Information("Executing step {StepNumber}: {StepName}", step.Number, step.Name);

                try
                {
                    // The bool a step returns is discarded here.
                    await step.ExecuteAsync(context);
                }
                catch (PlatCertException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any non-PlatCertException from a step is wrapped with that step's name, so
                    // the caller sees which step failed; PlatCertException instances already carry
                    // their own op code and pass through untouched.
                    throw PipelineException.StepFailed(step.Name, ex);
                }

                _logger.Information("Step {StepNumber} completed: {StepName}", step.Number, step.Name);

                // Completion is read from the context, not from the step's bool result; a step
                // that returns false without setting IsCompletedSuccessfully does not stop the
                // loop.
                if (context.IsCompletedSuccessfully)
                {
                    _logger.Information(
                        "Pipeline finished successfully at step {StepNumber}: {StepName}. No further steps required",
                        step.Number, step.Name);
                    return;
                }
            }

            _logger.Information("Platform certificate pipeline completed successfully");
        }
    }
}
