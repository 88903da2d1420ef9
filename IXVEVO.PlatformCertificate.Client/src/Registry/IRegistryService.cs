using System.Collections.Generic;

using IXVEVO.PlatformCertificate.Registry.Models;

namespace IXVEVO.PlatformCertificate.Registry;

/// <summary>
/// The client's settings and status in the registry, under
/// <c>HKLM\SOFTWARE\IXVEVO\Security Update Service\Components\PlatCert</c>.
/// </summary>
public interface IRegistryService
{
    /// <summary>
    /// Reads the Sure X service base URL (value <c>ApiBaseUrl</c>).
    /// </summary>
    /// <exception cref="System.InvalidOperationException">Thrown when the value is missing or empty.</exception>
    string GetApiBaseUrl();

    /// <summary>
    /// Writes the final status: success when no management action was recorded, else the first action's error.
    /// </summary>
    void WriteStatusEntry(IReadOnlyList<ManAction> manActions);

    /// <summary>
    /// Writes the status with the given outcome, error code and message.
    /// </summary>
    void WriteStatusEntry(bool success, int errorCode, string message);

    /// <summary>
    /// Writes one event under its own key below <c>...\PlatCert\Events</c>.
    /// </summary>
    void WriteEvent(Event evt, string version);
}
