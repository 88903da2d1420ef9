/*
 * Checks three client pieces against expected outcomes: SUS payload parsing, the status reporter's
 * registry writes, events and exit code, and the step pipeline's stopping and exception rules. The
 * status tests give StatusReporter a recording IRegistryService, which turns each status write
 * into a string and keeps each event in order. The pipeline tests build steps from lambdas and run
 * them on a fresh context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client;
using IXVEVO.PlatformCertificate.Client.Pipeline;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Client.SUS;
using IXVEVO.PlatformCertificate.Client.SUS.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Registry;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Registry.Models;
using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using Xunit;

namespace Security.Tests.Client
{
    public class SusPayloadHandlerTests
    {
        /// <summary>
        /// Each case pairs an input with a fragment of the expected message, or null for success.
        /// The first case accepts a lowercase 'downloadAndInstall' in the second Commands element
        /// after an empty one, so the command match ignores case and is not tied to the first
        /// element. '4.00' is refused although it equals 4.0 as a number, so the version is
        /// compared as text.
        /// </summary>
        [Theory]
        [InlineData(@"{""Version"":""4.0"",""Commands"":[{},{""PlatCert"":[""downloadAndInstall""]}]}", null)]
        [InlineData("  ", "No input received")]
        [InlineData("{\"Version\":", "Failed to parse JSON payload")]
        [InlineData("null", "Deserialized payload is null")]
        [InlineData(@"{""Version"":""4.00"",""Commands"":[{""PlatCert"":[""DownloadAndInstall""]}]}", "received 4.00, expected 4.0")]
        [InlineData(@"{""Version"":null}", "received (null)")]
        [InlineData(@"{""Version"":""4.0"",""Commands"":null}", "missing or empty Commands")]
        [InlineData(@"{""Version"":""4.0"",""Commands"":[{""PlatCert"":[""Uninstall""]}]}", "does not contain a PlatCert DownloadAndInstall")]
        public void Parse_AcceptsOnlyVersion4WithADownloadCommand(string json, string? error)
        {
            var (payload, message, _) = SusPayloadHandler.Parse(json);

            // Success means only a non-null payload; each failing case must give a null payload
            // and a message containing its fragment.
            Assert.Equal(error == null, payload != null);
            if (error != null)
            {
                Assert.Contains(error, message);
            }
        }
    }

    public class StatusReporterTests
    {
        [Fact]
        public void KeepsTheFirstOfDuplicateActionIds_AndWritesOnce()
        {
            var registry = new RecordingRegistry();
            var reporter = new StatusReporter(registry);
            reporter.AddManAction(PlatCertManagementId.CertificateDownload, "first");
            reporter.AddManAction(PlatCertManagementId.CertificateDownload, "second");
            // The second action with the same id is dropped, and the parsing failure adds a
            // RecoverPlatCertIdentity action whose text comes from the exception's message.
            reporter.HandleManagementException(PayloadException.ParsingFailed("bad"));

            reporter.Dispose();
            // The second Dispose must write no further list entry or event.
            reporter.Dispose();

            // 'in progress' is what RecordingRegistry records for any three-argument write,
            // whatever its arguments. Here it comes before the single action-list write, where
            // each action is formatted as Id:ExtraInfo.
            Assert.Equal(new[] { "in progress", "CertificateDownload:first,RecoverPlatCertIdentity:Parsing SUS payload: bad" }, registry.Statuses);
            Assert.Equal(InternalErrorOpCodes.None, registry.Events.Single().OpCode);
        }

        [Fact]
        public void Dispose_WithoutAReport_WritesTheFallbackInternalError()
        {
            var registry = new RecordingRegistry();

            // Nothing is reported before Dispose, so the reporter must write the fallback
            // InternalError entry and an event with the Unknown op code on its own.
            new StatusReporter(registry).Dispose();

            Assert.Equal("InternalError:Process terminated without reporting status", registry.Statuses.Last());
            Assert.Equal(InternalErrorOpCodes.Unknown, registry.Events.Single().OpCode);
        }

        [Fact]
        public void RetryAction_GivesExitCodeTwo()
        {
            var reporter = new StatusReporter(new RecordingRegistry());
            Assert.Equal(0, reporter.GetExitCode());

            // A PlatCertException carrying the PlatCertRetry management id moves the exit code
            // from 0 to 2.
            reporter.HandleManagementException(new PlatCertException("later") { ManagementId = PlatCertManagementId.PlatCertRetry });

            Assert.Equal(2, reporter.GetExitCode());
        }

        [Fact]
        public void FailedStatusWrite_IsLogged_AndTheEventsAreWrittenOnce()
        {
            // The counter is read before it is decremented, so the first two action-list writes
            // throw (2 and 1 are above 0) and the third is recorded.
            var registry = new RecordingRegistry { FailingStatusWrites = 2 };
            var logger = new RecordingLogger();
            var reporter = new StatusReporter(registry, logger);
            reporter.HandleManagementException(PayloadException.ParsingFailed("bad"));

            reporter.ReportSuccess();
            reporter.Dispose();

            // Even with failing status writes and both ReportSuccess and Dispose called, exactly
            // one event is written, and the failure is logged with a template that mentions
            // Dispose.
            Assert.Single(registry.Events);
            Assert.Contains(logger.Errors, e => e.Contains("at Dispose"));
        }

        /// <summary>
        /// Keeps only the templates of Error calls and drops property values, so assertions can
        /// match template text only.
        /// </summary>
        private sealed class RecordingLogger : ILoggerAdapter
        {
            public List<string> Errors { get; } = new List<string>();

            public void Verbose(string messageTemplate, params object?[] propertyValues) { }
            public void Debug(string messageTemplate, params object?[] propertyValues) { }
            public void Information(string messageTemplate, params object?[] propertyValues) { }
            public void Warning(string messageTemplate, params object?[] propertyValues) { }
            public void Error(string messageTemplate, params object?[] propertyValues) => Errors.Add(messageTemplate);
        }

        private sealed class RecordingRegistry : IRegistryService
        {
            public int FailingStatusWrites { get; set; }

            public List<string> Statuses { get; } = new List<string>();

            public List<Event> Events { get; } = new List<Event>();

            /// <summary>
            /// Throws, so these tests pass only while StatusReporter does not read the API base
            /// URL.
            /// </summary>
            public string GetApiBaseUrl() => throw new NotSupportedException();

            /// <summary>
            /// A throw inside the argument stops Add from running, so a failing write records
            /// nothing.
            /// </summary>
            public void WriteStatusEntry(IReadOnlyList<ManAction> manActions) =>
                Statuses.Add(FailingStatusWrites-- > 0 ? throw new UnauthorizedAccessException("denied") : string.Join(",", manActions.Select(a => $"{a.Id}:{a.ExtraInfo}")));

            public void WriteStatusEntry(bool success, int errorCode, string message) => Statuses.Add("in progress");

            public void WriteEvent(Event evt, string version) => Events.Add(evt);
        }
    }

    public class PlatCertPipelineTests
    {
        [Fact]
        public async Task StopsAfterTheStepThatCompletesTheContext()
        {
            var ran = new List<int>();
            // Steps run in the order they were added, and AddStep returns the pipeline so the
            // calls chain. Every step returns true, so the stop after step 2 comes from
            // IsCompletedSuccessfully, not from the returned value.
            var pipeline = new PlatCertPipeline()
                .AddStep(new Step(1, c => ran.Add(1)))
                .AddStep(new Step(2, c => { ran.Add(2); c.IsCompletedSuccessfully = true; }))
                .AddStep(new Step(3, c => ran.Add(3)));

            await pipeline.ExecuteAsync(NewContext());

            Assert.Equal(new[] { 1, 2 }, ran);
        }

        [Fact]
        public async Task WrapsAForeignException_AndPassesAPlatCertException()
        {
            var foreign = new PlatCertPipeline().AddStep(new Step(1, c => throw new InvalidOperationException("boom")));
            // The foreign exception comes back as a PipelineException whose message names the step
            // by its Name and keeps the original as InnerException.
            var wrapped = await Assert.ThrowsAsync<PipelineException>(() => foreign.ExecuteAsync(NewContext()));
            Assert.Equal("Pipeline step 'step 1' failed: boom", wrapped.GetErrorMessage());
            Assert.IsType<InvalidOperationException>(wrapped.InnerException);

            var own = HttpException.NonceRequestFailed("down");
            var passing = new PlatCertPipeline().AddStep(new Step(1, c => throw own));
            // The HttpException must propagate as the very same instance, not wrapped.
            Assert.Same(own, await Assert.ThrowsAsync<HttpException>(() => passing.ExecuteAsync(NewContext())));
        }

        private static PipelineContext NewContext() =>
            new PipelineContext(new SusPayload(), new TpmMethods(), NullLoggerAdapter.Instance);

        private sealed class Step : IPipelineStep
        {
            private readonly Action<PipelineContext> _action;

            public Step(int number, Action<PipelineContext> action)
            {
                Number = number;
                _action = action;
            }

            public int Number { get; }

            public string Name => $"step {Number}";

            /// <summary>
            /// Runs the action synchronously, so a throwing action raises before any Task exists;
            /// the pipeline must catch exceptions from the call itself, not only from an awaited
            /// task.
            /// </summary>
            public Task<bool> ExecuteAsync(PipelineContext context)
            {
                _action(context);
                return Task.FromResult(true);
            }
        }
    }
}
