using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;

namespace IXVEVO.PlatformCertificate.Util.Services
{
    /// <summary>
    /// Provides access to IXVEVO BIOS settings via WMI.
    /// Implements the <see cref="IHpBiosSettings"/> interface.
    /// </summary>
    /// <remarks>
    /// This class enables retrieval of critical BIOS configuration values such as:
    /// - Feature Byte: System feature flags
    /// - Serial Number: Device serial number
    /// 
    /// Uses Windows Management Instrumentation (WMI) to query the HP_BIOSSetting class
    /// from the root\hp\instrumentedBIOS namespace.
    /// 
    /// The class is marked with <see cref="ExcludeFromCodeCoverageAttribute"/> as it
    /// relies on hardware-specific functionality (WMI) that requires an actual IXVEVO device
    /// to test effectively.
    /// </remarks>
    [ExcludeFromCodeCoverage]
    public class HpBiosSettings : IHpBiosSettings
    {
        /// <summary>
        /// The WMI namespace for IXVEVO BIOS settings.
        /// </summary>
        private const string WmiNamespace = @"root\hp\instrumentedBIOS";

        /// <summary>
        /// The WMI class name for BIOS settings.
        /// </summary>
        private const string WmiClassName = "HP_BIOSSetting";

        /// <summary>
        /// The name of the Feature Byte BIOS setting.
        /// </summary>
        private const string FeatureByteSettingName = "Feature Byte";

        /// <summary>
        /// The name of the Serial Number BIOS setting.
        /// </summary>
        private const string SerialNumberSettingName = "Serial Number";

        /// <summary>
        /// Gets the device's Feature Byte from BIOS settings.
        /// </summary>
        /// <returns>The Feature Byte as a hexadecimal string.</returns>
        /// <exception cref="System.Management.ManagementException">
        /// Thrown when WMI operations fail.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown when the Feature Byte setting is not found or empty.
        /// </exception>
        public string GetFeatureByte()
        {
            return ReadBiosSetting(FeatureByteSettingName);
        }


        /// <summary>
        /// Gets the device's Serial Number from BIOS settings.
        /// </summary>
        /// <returns>The device serial number.</returns>
        /// <exception cref="System.Management.ManagementException">
        /// Thrown when WMI operations fail.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown when the Serial Number setting is not found or empty.
        /// </exception>
        public string GetSerialNumber()
        {
            return ReadBiosSetting(SerialNumberSettingName);
        }

        /// <summary>
        /// Reads a specific BIOS setting value via WMI.
        /// </summary>
        /// <param name="settingName">The name of the BIOS setting to read.</param>
        /// <param name="logger">Optional logger for diagnostics.</param>
        /// <returns>The BIOS setting value as a string.</returns>
        /// <exception cref="System.Management.ManagementException">
        /// Thrown when WMI query fails.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown when the setting is not found or empty.
        /// </exception>
        [ExcludeFromCodeCoverage]
        private static string ReadBiosSetting(
            string settingName,
            ILoggerAdapter? logger = null)
        {
            // The filter on the general catch lets the not-found InvalidOperationException through
            // unwrapped, which keeps the exception types named in the getter docs. Any other
            // failure arrives as a plain Exception.
            try
            {
                // Create WMI management scope for IXVEVO BIOS namespace
                var scope = new ManagementScope(WmiNamespace);
                // Connecting first makes a missing namespace fail as a ManagementException, which
                // the catch below wraps with the setting name.
                scope.Connect();

                // Escape the setting name for use inside a WQL string literal
                var escapedSettingName = settingName?.Replace("\\", "\\\\").Replace("'", "\\'");

                // Query the specific BIOS setting
                var query = new ObjectQuery(
                    $"SELECT * FROM {WmiClassName} WHERE Name='{escapedSettingName}'");

                // Both the searcher and the collection hold WMI resources, so they are disposed
                // even when a value is returned from inside the loop.
                using var searcher = new ManagementObjectSearcher(scope, query);
                using var results = searcher.Get();

                // Retrieve the value from the first matching result
                foreach (ManagementObject biosSetting in results.Cast<ManagementObject>())
                {
                    // Each object is disposed as it is visited, including the one whose value is
                    // returned.
                    using (biosSetting)
                    {
                        var value = biosSetting["Value"]?.ToString();

                        // A match whose value is null, empty or whitespace is skipped so that a
                        // later match can still supply the value; if none does, the
                        // InvalidOperationException below is thrown.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Nothing is logged unless a logger is passed, and both public getters
                            // call this without one.
                            logger?.Information(
                                "BIOS setting '{SettingName}' = '{Value}'",
                                settingName,
                                value);

                            // The value comes back as WMI reports it, with no trimming and no hex
                            // check.
                            return value;
                        }
                    }
                }

                // If no valid results found, throw exception
                throw new InvalidOperationException(
                    $"BIOS setting '{settingName}' not found or empty");
            }
            catch (ManagementException ex)
            {
                // Wrap ManagementException with context for caller handling
                throw new ManagementException(
                    $"WMI query failed for BIOS setting '{settingName}': {ex.GetInnermostMessage()}",
                    ex);
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                // Wrap other exceptions with context
                throw new Exception(
                    $"Unexpected error reading BIOS setting '{settingName}': {ex.GetInnermostMessage()}",
                    ex);
            }
        }
    }
}
