/*
 * Wraps ESP file storage and the UEFI variable installer behind IEspInterfaceService, turning
 * installer exceptions into logged warnings with empty, false or null results so callers test
 * return values rather than catch. Certificates are stored and read under a file name built from
 * the serial number, so a read finds what a store wrote only when both get the same serial. Only
 * the UEFI read lets exceptions reach the caller.
 */
using System;

using IXVEVO.PlatformCertificate.Installer.Esp;
using IXVEVO.PlatformCertificate.Installer.Uefi;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Client.Services;

/// <summary>
/// Production implementation of <see cref="IEspInterfaceService"/> that wraps ESP and UEFI installer libraries.
/// </summary>
public class EspInterfaceService : IEspInterfaceService
{
    private readonly IUefiInstaller _uefiInstaller;
    private readonly IEspInstaller _espInstaller;
    private readonly ILoggerAdapter _logger;

    /// <summary>
    /// Any dependency left null is built here, so the parameterless form uses the real installers
    /// and logs nothing.
    /// </summary>
    public EspInterfaceService(IUefiInstaller? uefiInstaller = null, IEspInstaller ? espInstaller = null, ILoggerAdapter? logger = null)
    {
        _uefiInstaller = uefiInstaller ?? new UefiInstaller(
            null,
            null);
        _espInstaller = espInstaller ?? new EspInstaller(null, null);
        _logger = logger ?? NullLoggerAdapter.Instance;
    }

    public byte[] ReadCertificateFromEsp(string serialNumber = "")
    {
        try
        {
            var cert = _espInstaller.LoadPlatformCertificate($"HPInc.{serialNumber}.BASE.cer");

            // A null certificate and a thrown exception both yield an empty array, so callers
            // can't tell absent from failed by the result.
            return cert?.GetEncoded() ?? [];
        }
        catch (Exception ex)
        {
            _logger.Warning("Failed to load certificate to ESP: {ErrorMessage}", ex.GetInnermostMessage());
            return [];
        }
    }

    public bool StoreCertificateIntoEsp(byte[] certBytes, string serialNumber = "")
    {
        try
        {
            return _espInstaller.StoreCertificate(certBytes, "HPInc." + serialNumber + ".BASE.cer");
        }
        catch (Exception ex)
        {
            _logger.Warning("Failed to store certificate into ESP: {ErrorMessage}", ex.GetInnermostMessage());
            return false;
        }
    }

    public bool StoreCertificateIntoUefi(byte[] certBytes)
    {
        try
        {
            return _uefiInstaller.SetVariable(certBytes);
        }
        catch (Exception ex)
        {
            _logger.Warning("Failed to store certificate into UEFI variable: {ErrorMessage}", ex.GetInnermostMessage());
            return false;
        }
    }

    public byte[]? ReadCaCertificatesFromEsp()
    {
        try
        {
            // Only the first element of the returned tuple is used; a null there or a caught
            // failure both return null.
            return _espInstaller.LoadCaCertificatesFromEsp().Item1?.GetEncoded();
        }
        catch (Exception ex)
        {
            _logger.Warning("Failed to load issuer certificates from ESP: {ErrorMessage}", ex.GetInnermostMessage());
            return null;
        }
    }

    public byte[]? ReadCertificateFromUefi(uint bufferSize)
        => _uefiInstaller.LoadPlatformCertificate(bufferSize)?.GetEncoded();
}
