using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Microsoft.Win32;

using IXVEVO.PlatformCertificate.Registry.Models;

namespace IXVEVO.PlatformCertificate.Registry.Services;

/// <summary>
/// Reads the client's settings and writes its status and events under
/// <c>HKLM\SOFTWARE\IXVEVO\Security Update Service\Components\PlatCert</c>.
/// </summary>
/// <remarks>
/// Status (<c>...\PlatCert\Status</c>): <c>Success</c> (DWORD 1/0), <c>ErrorCode</c> (DWORD), <c>Message</c>,
/// <c>ManActions</c> (multi-string, one <c>Id: message</c> line per action) and <c>Time</c> (UTC, ISO 8601).
/// Each event (<c>...\PlatCert\Events\{GUID}</c>): <c>OpCode</c>, <c>ErrorCode</c> (DWORD), <c>Message</c>,
/// <c>Version</c> and <c>Time</c>.
/// </remarks>
public class RegistryService : IRegistryService
{
    private const string PlatCertKeyPath = @"SOFTWARE\IXVEVO\Security Update Service\Components\PlatCert";
    private const string StatusKeyPath = PlatCertKeyPath + @"\Status";
    private const string EventsKeyPath = PlatCertKeyPath + @"\Events";

    /// <inheritdoc/>
    public string GetApiBaseUrl()
    {
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PlatCertKeyPath))
        {
            var url = key?.GetValue("ApiBaseUrl") as string;
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException($@"HKLM\{PlatCertKeyPath}\ApiBaseUrl is missing or empty");
            }

            return url!;
        }
    }

    /// <inheritdoc/>
    /// <remarks>On failure <c>ErrorCode</c> holds the first action's management id; the error's own code is in its event.</remarks>
    public void WriteStatusEntry(IReadOnlyList<ManAction> manActions)
    {
        var first = manActions.FirstOrDefault();
        WriteStatus(
            first == null,
            first == null ? 0 : (int)first.Id,
            first?.ExtraInfo ?? "Platform certificate provisioning succeeded",
            manActions.Select(a => $"{a.Id}: {a.ExtraInfo}").ToArray());
    }

    /// <inheritdoc/>
    public void WriteStatusEntry(bool success, int errorCode, string message)
    {
        WriteStatus(success, errorCode, message, new string[0]);
    }

    /// <inheritdoc/>
    public void WriteEvent(Event evt, string version)
    {
        var keyPath = EventsKeyPath + @"\" + Guid.NewGuid().ToString("B").ToUpperInvariant();
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath))
        {
            key.SetValue("OpCode", (int)evt.OpCode, RegistryValueKind.DWord);
            key.SetValue("ErrorCode", evt.ErrorCode, RegistryValueKind.DWord);
            key.SetValue("Message", evt.Message);
            key.SetValue("Version", version);
            key.SetValue("Time", Now());
        }
    }

    private static void WriteStatus(bool success, int errorCode, string message, string[] manActions)
    {
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(StatusKeyPath))
        {
            key.SetValue("Success", success ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("ErrorCode", errorCode, RegistryValueKind.DWord);
            key.SetValue("Message", message);
            key.SetValue("ManActions", manActions, RegistryValueKind.MultiString);
            key.SetValue("Time", Now());
        }
    }

    private static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
}
