using System;
using System.Linq;

namespace IXVEVO.VELLANEX.Bios.PublicWmi.Exceptions
{
    /// <summary>
    /// Represents an error internal BIOS WMI logic or its use.  
    /// </summary>
    [Serializable]
    public class BiosWmiException : Exception
    {
        /// <summary>
        /// Base for every error here. A catch for this type also receives BiosWmiSettingNotFound,
        /// which carries no codes.
        /// </summary>
        public BiosWmiException() : base() { }
        public BiosWmiException(string message) : base(message) { }
        public BiosWmiException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Parent class for all BIOS WMI method errors.  Contains an 'abstract' property to 
    /// retrieve the specific error code for the error.  Is Serializable because it's inherited
    /// by serializable exception objects.
    /// </summary>
    [Serializable]
    public abstract class BiosWmiMethodError : BiosWmiException
    {
        /// <summary>
        /// Abstract, so each concrete error fixes its own codes.
        /// </summary>
        public BiosWmiMethodError() : base() { }
        public BiosWmiMethodError(string message) : base(message) { }
        public BiosWmiMethodError(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// The code is fixed per class so callers can branch on it without type checks: 1
        /// NotSupported, 2 Unspecified, 3 Timeout, 4 Failed, 5 InvalidParameter, 6 AccessDenied,
        /// 0x7FFFFFFF Unknown. It is null for COM errors.
        /// </summary>
        public abstract uint? MethodError
        {
            get;
        }

        /// <summary>
        /// A COM HRESULT; null for every subclass except BiosWmiComError.
        /// </summary>
        public abstract uint? NativeError
        {
            get;
        }
    }

    /// <summary>
    /// Represents a method error resulting from setting an invalid or unsupported 
    /// BIOS configuration.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiNotSupported : BiosWmiMethodError
    {
        public BiosWmiNotSupported() : base() { }
        public BiosWmiNotSupported(string message) : base(message) { }
        public BiosWmiNotSupported(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            get { return 1; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents a method error resulting from an unspecified error in WMI.  Should be used
    /// if BIOS does not provide a more specific error.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiUnspecifiedError : BiosWmiMethodError
    {
        public BiosWmiUnspecifiedError() : base() { }
        public BiosWmiUnspecifiedError(string message) : base(message) { }
        public BiosWmiUnspecifiedError(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            get { return 2; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents a method error resulting from a WMI command timing out in BIOS.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiTimeoutError : BiosWmiMethodError
    {
        public BiosWmiTimeoutError() : base() { }
        public BiosWmiTimeoutError(string message) : base(message) { }
        public BiosWmiTimeoutError(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            get { return 3; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents a method error resulting from a command WMI failing to achieve its desired state.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiFailedError : BiosWmiMethodError
    {
        public BiosWmiFailedError() : base() { }
        public BiosWmiFailedError(string message) : base(message) { }
        public BiosWmiFailedError(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            get { return 4; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents a method error resulting from an invalid parameter being passed to BIOS.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiInvalidParameterError : BiosWmiMethodError
    {
        public BiosWmiInvalidParameterError() : base() { }
        public BiosWmiInvalidParameterError(string message) : base(message) { }
        public BiosWmiInvalidParameterError(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            get { return 5; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents a method error resulting from an access-denied (due to security) error from BIOS
    /// </summary>
    [Serializable]
    public sealed class BiosWmiAccessDeniedError : BiosWmiMethodError
    {
        public BiosWmiAccessDeniedError() : base() { }
        public BiosWmiAccessDeniedError(string message) : base(message) { }
        public BiosWmiAccessDeniedError(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            get { return 6; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents a low-level COM error in the BIOS WMI system.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiComError : BiosWmiMethodError
    {
        /// <summary>
        /// The standard HRESULT (COM error code) that caused the error.
        /// </summary>
        [NonSerialized()]
        private uint _nativeError;

        /// <summary>
        /// The HRESULT is kept as a uint, so codes with the high bit set (0x80000000 and above) fit
        /// without sign conversion.
        /// </summary>
        public BiosWmiComError(uint HRESULT) : base() { _nativeError = HRESULT; }
        public BiosWmiComError(uint HRESULT, string message) : base(message) { _nativeError = HRESULT; }
        public BiosWmiComError(uint HRESULT, string message, Exception inner) : base(message, inner) { _nativeError = HRESULT; }

        /// <summary>
        /// Null, because a COM failure has no BIOS method status. Code reading MethodError must
        /// handle null.
        /// </summary>
        public override uint? MethodError
        {
            get { return null; }
        }

        public override uint? NativeError
        {
            get { return _nativeError; }
        }
    }

    /// <summary>
    /// Represents an unknown/unhandled error.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiUnknownError : BiosWmiMethodError
    {
        public BiosWmiUnknownError() : base() { }
        public BiosWmiUnknownError(string message) : base(message) { }
        public BiosWmiUnknownError(string message, Exception inner) : base(message, inner) { }

        public override uint? MethodError
        {
            // 0x7FFFFFFF is int.MaxValue, 2147483647. It is far from the 1 to 6 range, so an
            // unknown status never matches a defined one.
            get { return 0x7FFFFFFF; }
        }

        public override uint? NativeError
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Represents the error thrown when a setting is not found.
    /// </summary>
    [Serializable]
    public sealed class BiosWmiSettingNotFound : BiosWmiException
    {
        /// <summary>
        /// Derives from BiosWmiException directly, so a catch for BiosWmiMethodError misses it, and
        /// it has neither MethodError nor NativeError.
        /// </summary>
        public BiosWmiSettingNotFound() : base() { }
        public BiosWmiSettingNotFound(string message) : base(message) { }
        public BiosWmiSettingNotFound(string message, Exception inner) : base(message, inner) { }
    }
}
