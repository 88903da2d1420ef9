/*
 * Exception type used to report a failed data class registration to the logger.
 */
using System;

namespace IXVEVO.VELLANEX.Analytics
{
    class AnalyticsException : Exception
    {
        public AnalyticsException(string msg) : base(msg)
        {

        }
    }
}
