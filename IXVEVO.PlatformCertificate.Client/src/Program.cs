using System;
using System.Threading.Tasks;

using IXVEVO.PlatformCertificate.Client.SUS;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using Serilog;

namespace IXVEVO.PlatformCertificate.Client;

/// <summary>
/// The start of the platform certificate client: <c>IXVEVO.PlatformCertificate.Client.exe [payload.json]</c>.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Reads the SUS payload from the file named, else from stdin, and runs the provisioning.
    /// </summary>
    /// <returns>2 when the failure asks for a retry, otherwise 0, errors included (message on stderr).</returns>
    private static async Task<int> Main(string[] args)
    {
        using var serilog = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        ILoggerAdapter logger = new SerilogLoggerAdapter(serilog);

        TpmMethods? tpm = null;
        try
        {
            string json = args.Length > 0
                ? SusPayloadHandler.ReadFromFile(args[0], logger)
                : SusPayloadHandler.ReadFromStdin(logger);

            tpm = new TpmMethods(logger);
            tpm.CreateTpm();

            using (var client = new ClientService(json, tpm, logger: logger))
            {
                await client.RunAsync();
            }

            return 0;
        }
        catch (Exception ex)
        {
            // The status is already in the registry; the message repeats it for the caller.
            var platCertException = ex as PlatCertException;
            Console.Error.WriteLine(platCertException?.GetErrorMessage() ?? ex.Message);
            // StatusReporter.GetExitCode's rule: 2 for a Retry management action, every other outcome 0.
            return platCertException?.IsRetryable == true ? 2 : 0;
        }
        finally
        {
            tpm?.FlushSessions();
            tpm?.Dispose();
        }
    }
}
