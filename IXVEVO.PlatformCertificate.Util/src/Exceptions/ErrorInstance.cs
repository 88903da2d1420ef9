using System;
using System.Text.RegularExpressions;
using IXVEVO.PlatformCertificate.Registry.Constants;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// Error details serialized in exception messages using JSON format.
    /// Parseable by both managed and native code for cross-language error information retrieval.
    /// </summary>
    /// <remarks>
    /// Native code can deserialize exception.what() JSON to extract and bubble up:
    /// <br /> - ErrorCode string enables learning which exact edge case was hit
    /// <br /> - ErrorMessage string helps pinpoint root cause and directions for remediation or seek help from teams.
    /// <br /> - If the native code requires a more machine consumable value param consider adding it to how we print here.
    /// </remarks>
    public class ErrorInstance
    {
        /// <summary>
        /// IXVEVO formatted code specific to the exception "sub type"
        /// <br /> - Identifies exact edge case (wrong OID found while looping while another exception type such as while looping to find an oid with a target attribute etc)
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Human readable message specific to exception "sub type" context and scenario if applicable.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorInstance"/> class with default empty values.
        /// </summary>
        public ErrorInstance() : this(string.Empty, string.Empty) { }

        /// <summary>
        /// Initializes a new instance of ErrorInstance
        /// </summary>
        /// <param name="errorCode">IXVEVO code for the exception "sub type" (exactly edge case)</param>
        /// <param name="errorMessage">Human readable detailed message (exactly why)</param>
        public ErrorInstance(string errorCode, string errorMessage)
        {
            // Null inputs become empty strings so that Serialize always writes both fields as
            // strings.
            ErrorCode = errorCode ?? string.Empty;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of ErrorInstance from an exception.
        /// </summary>
        /// <param name="exception">Exception whose message is used</param>
        /// <param name="errorCode">Optional error code; the unknown error code is used when omitted</param>
        public ErrorInstance(Exception exception, string errorCode = null)
        {
            // With no code given, the code and message come from the catalog entry for
            // UnknownError; an exception's own message is still preferred over the catalog text.
            ErrorCode = errorCode ?? ErrorCatalog.GetCode(ErrorCodes.UnknownError);
            ErrorMessage = exception?.Message ?? ErrorCatalog.GetMessage(ErrorCodes.UnknownError);
        }

        /// <summary>
        /// Converts ErrorInstance to JSON string.
        /// </summary>
        /// <returns>JSON representation of this instance</returns>
        public override string ToString()
        {
            return Serialize(this);
        }

        /// <summary>
        /// Creates an ErrorInstance from JSON string.
        /// </summary>
        /// <param name="json">JSON string to parse</param>
        /// <returns>ErrorInstance parsed from JSON</returns>
        /// <exception cref="ArgumentException">Thrown when JSON is invalid or missing required fields</exception>
        public static ErrorInstance FromJson(string json)
        {
            return Deserialize(json);
        }

        /// <summary>
        /// Serializes an ErrorInstance to JSON string.
        /// </summary>
        /// <param name="instance">ErrorInstance to serialize</param>
        /// <returns>JSON string representation</returns>
        public static string Serialize(ErrorInstance instance)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            // The JSON is built by hand, so every value has to go through Escape; otherwise a
            // quote or backslash in a message would break the output for native parsers.
            return $"{{\"ErrorCode\":\"{Escape(instance.ErrorCode)}\",\"ErrorMessage\":\"{Escape(instance.ErrorMessage)}\"}}";
        }

        /// <summary>
        /// Deserializes JSON string to ErrorInstance.
        /// </summary>
        /// <param name="json">JSON string to deserialize</param>
        /// <returns>ErrorInstance parsed from JSON</returns>
        /// <exception cref="ArgumentException">Thrown when JSON is invalid or ErrorCode is missing</exception>
        public static ErrorInstance Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("JSON cannot be null or empty", nameof(json));

            // Surrounding whitespace is trimmed first so that padded messages still pass the brace
            // check.
            json = json.Trim();
            if (!json.StartsWith("{") || !json.EndsWith("}"))
                throw new ArgumentException("Invalid JSON format", nameof(json));

            // Simple JSON parsing without external dependencies
            var instance = new ErrorInstance
            {
                ErrorCode = ExtractValue(json, nameof(ErrorCode)),
                ErrorMessage = ExtractValue(json, nameof(ErrorMessage))
            };

            // ErrorCode is the only field required; a missing ErrorMessage gives an empty string.
            if (string.IsNullOrWhiteSpace(instance.ErrorCode))
                throw new ArgumentException("ErrorCode is required", nameof(json));

            return instance;
        }

        /// <summary>
        /// Extracts a string value from JSON by key.
        /// </summary>
        /// <param name="json">JSON string to search</param>
        /// <param name="key">Key to extract</param>
        /// <returns>Value if found, empty string otherwise</returns>
        private static string ExtractValue(string json, string key)
        {
            var keyPattern = $"\"{key}\"";
            // Key matching ignores case and takes the first occurrence anywhere in the text, so a
            // key name that appears earlier inside another value is matched there.
            var keyIndex = json.IndexOf(keyPattern, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0)
                return string.Empty;

            var colonIndex = json.IndexOf(':', keyIndex + keyPattern.Length);
            if (colonIndex < 0)
                return string.Empty;

            // The value is expected to be a quoted string; the next quote after the colon is used
            // even when it belongs to a later field.
            var valueStart = json.IndexOf('"', colonIndex + 1);
            if (valueStart < 0)
                return string.Empty;

            var valueEnd = valueStart + 1;
            // Handle escaped quotes
            while (valueEnd < json.Length)
            {
                // A backslash escapes the character after it, so that character is skipped; the
                // first unescaped quote ends the value.
                if (json[valueEnd] == '\\')
                    valueEnd++;
                else if (json[valueEnd] == '"')
                    break;
                valueEnd++;
            }

            // With no closing quote, valueEnd reaches json.Length and the rest of the text is
            // taken as the value.
            var rawValue = json.Substring(valueStart + 1, valueEnd - valueStart - 1);
            // Unescape JSON string in one pass, so an escaped backslash is never read again as the
            // start of an escape: \n → newline, \" → ", \\ → \
            return Regex.Replace(rawValue, @"\\([nrt""\\])", m =>
                m.Groups[1].Value == "n" ? "\n" :
                m.Groups[1].Value == "r" ? "\r" :
                m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
        }

        /// <summary>
        /// Escapes a string value for JSON.
        /// </summary>
        /// <param name="value">String to escape</param>
        /// <returns>Escaped string</returns>
        private static string Escape(string value)
        {
            // Null and empty both serialize as an empty string, so a round trip never gives back
            // null.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Backslashes are doubled before the other replacements; done later, the backslashes
            // those replacements add would be doubled too. Other control characters are left as
            // they are.
            return value
                .Replace("\\", "\\\\")  // Backslashes first
                .Replace("\"", "\\\"")  // Quotes
                .Replace("\r", "\\r")   // Carriage returns
                .Replace("\n", "\\n")   // Newlines
                .Replace("\t", "\\t");  // Tabs
        }
    }
}
