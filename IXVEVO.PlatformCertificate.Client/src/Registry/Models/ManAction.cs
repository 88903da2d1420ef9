using IXVEVO.PlatformCertificate.Registry.Constants;

namespace IXVEVO.PlatformCertificate.Registry.Models;

/// <summary>
/// A management action recorded with the status: the area that failed and the error message.
/// </summary>
/// <param name="Id">The management area.</param>
/// <param name="ExtraInfo">The error message.</param>
public sealed record ManAction(PlatCertManagementId Id, string ExtraInfo);
