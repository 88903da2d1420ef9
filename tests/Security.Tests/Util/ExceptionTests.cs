/*
 * Checks the error types' serialization and message rules: ErrorInstance JSON round-trips, factory
 * and raw-code exceptions map to catalog codes, and the innermost-message extension walks inner
 * exceptions down to the last one.
 */
using System;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;
using Xunit;

namespace Security.Tests.Util
{
    public class ExceptionTests
    {
        [Fact]
        public void ErrorInstance_RoundTripsEscapes_AndRejectsMalformedJson()
        {
            // The message mixes quotes, a backslash, CR, LF and tab, each of which ToString must
            // escape and FromJson restore.
            var original = new ErrorInstance("PC4001", "a \"quoted\" C:\\path\r\n\tend");

            var parsed = ErrorInstance.FromJson(original.ToString());

            Assert.Equal(original.ErrorCode, parsed.ErrorCode);
            Assert.Equal(original.ErrorMessage, parsed.ErrorMessage);
            // Values ending in a backslash check that an escaped trailing backslash is not read as
            // escaping the closing quote.
            var paths = ErrorInstance.FromJson(new ErrorInstance("C:\\codes\\", "C:\\new\\temp\\").ToString());
            Assert.Equal("C:\\codes\\", paths.ErrorCode);
            Assert.Equal("C:\\new\\temp\\", paths.ErrorMessage);
            Assert.Throws<ArgumentException>(() => ErrorInstance.FromJson("not json"));
            Assert.Throws<ArgumentException>(() => ErrorInstance.FromJson("{\"ErrorMessage\":\"no code\"}"));
        }

        [Fact]
        public void FactoryException_CarriesItsCatalogCode_AndDetail()
        {
            // The message takes the innermost cause, "refused", not the wrapping exception's
            // "outer".
            var ex = HttpException.NonceRequestFailed(new InvalidOperationException("outer", new Exception("refused")));

            Assert.Equal(4001, ex.ErrorCode);
            Assert.Equal(ErrorCatalog.GetCode(ErrorCodes.NonceRequestFailed), ex.GetErrorInstance().ErrorCode);
            Assert.Equal("Nonce request failed: refused", ex.GetErrorMessage());
        }

        [Fact]
        public void PlainMessageException_FallsBackToCatalogForItsRawCode()
        {
            var ex = new PlatCertException(1234, "plain text");

            Assert.Equal("plain text", ex.GetErrorMessage());
            // A raw code with no factory still maps through the catalog by casting it to
            // ErrorCodes.
            Assert.Equal(ErrorCatalog.GetCode((ErrorCodes)1234), ex.GetErrorInstance().ErrorCode);
            Assert.Equal("plain text", ex.GetErrorInstance().ErrorMessage);
            Assert.False(string.IsNullOrEmpty(new PlatCertException(1234).Message));
        }

        [Fact]
        public void GetInnermostMessage_WalksToTheDeepestCause()
        {
            var ex = new Exception("outer", new Exception("middle", new Exception("inner")));

            Assert.Equal("inner", ex.GetInnermostMessage());
            // Calling the extension on a null reference works because extension methods are static
            // calls; it returns a fixed fallback.
            Assert.Equal("Unknown error", ((Exception?)null)!.GetInnermostMessage());
        }
    }
}
