using System;

namespace IXVEVO.PlatformCertificate.Util.Extensions
{
    /// <summary>
    /// Extension methods for Exception classes
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Gets the innermost exception message from a chain of exceptions.
        /// This is the actual root cause of the exception.
        /// </summary>
        /// <param name="ex">Exception to examine</param>
        /// <returns>The deepest inner exception message, or the exception message if no inner exceptions</returns>
        public static string GetInnermostMessage(this Exception ex)
        {
            // A null exception gives a fixed text rather than a NullReferenceException, so this
            // can be called from catch blocks without a null check.
            if (ex == null)
            {
                return "Unknown error";
            }

            var currentException = ex;

            // Traverse to the deepest inner exception
            while (currentException.InnerException != null)
            {
                // Only the InnerException chain is walked; the inner exceptions of an
                // AggregateException beyond the first are not visited.
                currentException = currentException.InnerException;
            }

            // Falls back to the outer message if the innermost one is null.
            return currentException.Message ?? ex.Message;            
        }
    }
}
