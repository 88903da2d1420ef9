using System;
using System.IO;
using Xunit;

// Tests share the process environment (STANDIN_DIR, Mono's registry), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A temporary STANDIN_DIR for one test: set on creation, restored and removed on dispose.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string? _previous = Environment.GetEnvironmentVariable("STANDIN_DIR");

        public StandIn()
        {
            Root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("STANDIN_DIR", Root);
        }

        /// <summary>The folder.</summary>
        public string Root { get; }

        /// <summary>Writes a file under the folder and returns its path.</summary>
        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_DIR", _previous);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
