using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;

namespace IXVEVO.PlatformCertificate.Client.Pipeline
{
    /// <summary>
    /// One step of the <see cref="PlatCertPipeline"/>.
    /// </summary>
    public interface IPipelineStep
    {
        /// <summary>
        /// The step's position in the pipeline, used in the log.
        /// </summary>
        int Number { get; }

        /// <summary>
        /// The step's name, used in the log and in a <c>PipelineException</c>.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Runs the step on the shared context.
        /// </summary>
        /// <param name="context">The pipeline context the steps read and fill.</param>
        /// <returns><c>true</c> if the step completed its work normally; <c>false</c> if the pipeline should stop.</returns>
        Task<bool> ExecuteAsync(PipelineContext context);
    }
}
