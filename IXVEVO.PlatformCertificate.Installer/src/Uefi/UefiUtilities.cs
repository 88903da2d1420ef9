namespace IXVEVO.PlatformCertificate.Installer.Uefi
{
    /// <summary>
    /// Imported by <see cref="UefiInstaller"/> with <c>using static</c>; it has no members, as nothing from it is used.
    /// </summary>
    public static class UefiUtilities
    {
    }
}
