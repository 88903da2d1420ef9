using System;

namespace IXVEVO.VELLANEX.Core
{
    /// <summary>
    /// Serializable lets the exception be serialized; it adds no fields beyond those of Exception.
    /// </summary>
    [Serializable()]
    /// <summary>
    /// This class handles state exception.
    /// </summary>
    public class StateException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StateException"/> class.
        /// </summary>
        /// <param name="msg">message</param>
        public StateException(string msg = "State handling returned an error") : base(msg) { }
    }
}
