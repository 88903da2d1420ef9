using System.Collections.Generic;

using Newtonsoft.Json;

namespace IXVEVO.PlatformCertificate.Client.SUS.Models;

/// <summary>
/// Top-level SUS JSON payload envelope received from stdin or file.
/// </summary>
public class SusPayload
{
    [JsonProperty("Version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("UUID")]
    public string Uuid { get; set; } = string.Empty;

    /// <summary>
    /// An explicit null in the JSON replaces this default, which is why Parse checks Commands for
    /// null too.
    /// </summary>
    [JsonProperty("Commands")]
    public List<SusCommand> Commands { get; set; } = [];
}

/// <summary>
/// Represents a single command entry within the SUS Commands array.
/// </summary>
public class SusCommand
{
    /// <summary>
    /// Nullable because a command may carry no PlatCert entry; such commands are ignored during
    /// validation.
    /// </summary>
    [JsonProperty("PlatCert")]
    public List<string>? PlatCert { get; set; }
}
