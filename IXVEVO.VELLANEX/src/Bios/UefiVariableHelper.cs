using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;

using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Helper;

namespace IXVEVO.VELLANEX.Bios
{
    /// <summary>
    /// Reads firmware variables and decides whether a signed firmware variable can be trusted.
    /// Trust needs all of these: the signing certificate comes from the certdb variable, its chain
    /// ends in the bundled root, and its RSA-SHA256 signature over the variable's text verifies.
    /// </summary>
    public class UefiVariableHelper
    {
        private const string SURERUN_CERT_COMMON_NAME = "surerun.example";
        private static bool _alreadyClaimedPrivilege = false;

        /// <summary>
        /// Return the requested UEFI variable, if present.
        /// </summary>
        /// <param name="variableValue">Passed-in container; used as the buffer which will receive the data read</param>
        public static bool GetUEFIAuthVariable(string sVarName, string sVarGuid, ref byte[] variableValue)
        {
            HpLogger.Log.TraceIn("sVarName: " + sVarName + ", sVarGuid: " + sVarGuid);

            bool bStatus = false;
            try
            {
                if (ClaimPrivilege())
                {
                    // variableValue must be non-null. Its length is the most that can be read, and
                    // a larger variable fails with ERROR_INSUFFICIENT_BUFFER.
                    uint iResult = NativeMethods.GetFirmwareEnvironmentVariable(sVarName, sVarGuid, variableValue, (uint)variableValue.Length);

                    // The last error is captured right after the native call, before any logging
                    // call can replace it.
                    int iRetVal = Marshal.GetLastWin32Error();
                    if (iResult > 0)
                    {
                        // The array is trimmed to the exact size read, so callers can rely on its
                        // Length.
                        Array.Resize(ref variableValue, (int)iResult);
                        bStatus = true;
                        HpLogger.Log.Verbose(String.Format("UEFI variable '{0}' read successfully. Size: {1}", sVarName, iResult));
                    }
                    else
                    {
                        HpLogger.Log.Verbose(String.Format("GetFirmwareEnvironmentVariable() failed with return code {0}.", iResult));

                        if (iRetVal == (int)NativeMethods.Win32ErrorCodes.ERROR_INSUFFICIENT_BUFFER)
                        {
                            HpLogger.Log.Error(String.Format("ERROR_INSUFFICIENT_BUFFER - Size of passed-in buffer is {0}, but API does not indicate required size.", variableValue.Length), iRetVal);
                        }
                        else if (iRetVal == (int)NativeMethods.Win32ErrorCodes.ERROR_INVALID_PARAMETER)
                        {
                            HpLogger.Log.Verbose("ERROR_INVALID_PARAMETER - The UEFI variable probably does not exist since there are no updates pending.");
                        }
                        else
                        {
                            HpLogger.Log.Error(String.Format("Last error = {0}.", iRetVal), iRetVal);
                        }
                    }
                }
                else
                {
                    HpLogger.Log.Error("Failed to claim privilege for GetFirmwareEnvironmentVariable() call.", LogEventID.E_TechPulse_Platform_Failed_Claim_Privilege);
                }
            }
            catch (Exception hipex)
            {
                HpLogger.Log.Exception(hipex, "Error while reading the UEFI variable: " + sVarName);
            }

            HpLogger.Log.TraceOut(string.Format("bStatus: {0}", bStatus));
            return bStatus;
        }


        /// <summary>
        /// Enables SeSystemEnvironmentPrivilege for the current process, once.
        /// </summary>
        /// <returns>status of whether privilege transfer succeeded</returns>
        private static bool ClaimPrivilege()
        {
            HpLogger.Log.TraceIn();
            bool bResult = false;

            // The flag is static, so the privilege is enabled once per process and later reads
            // skip the token work. A failure leaves the flag false and is retried on the next
            // call.
            if (_alreadyClaimedPrivilege)
            {
                bResult = true;
            }
            else
            {
                IntPtr hProcessToken = IntPtr.Zero;
                try
                {
                    bool bRet = NativeMethods.OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle,
                                                System.Security.Principal.TokenAccessLevels.Query | System.Security.Principal.TokenAccessLevels.AdjustPrivileges,
                                                out hProcessToken);
                    if (bRet == true)
                    {
                        NativeMethods.Luid luid;

                        bRet = NativeMethods.LookupPrivilegeValue(null, "SeSystemEnvironmentPrivilege", out luid);
                        if (bRet == true)
                        {
                            NativeMethods.TokenPrivileges TP = new NativeMethods.TokenPrivileges();
                            TP.PrivilegeCount = 1;
                            TP.Privileges = new NativeMethods.LuidAndAttributes[1];
                            TP.Privileges[0].LUID = luid;
                            TP.Privileges[0].Attributes = (uint)NativeMethods.PrivilegeAttributes.SE_PRIVILEGE_ENABLED;

                            NativeMethods.TokenPrivileges previous = new NativeMethods.TokenPrivileges();
                            int sizeOfPreviousPrivileges = Marshal.SizeOf(typeof(NativeMethods.TokenPrivileges));
                            int returnLength = 0;
                            bRet = NativeMethods.AdjustTokenPrivileges(hProcessToken, false /* don't disable all */, ref TP, sizeOfPreviousPrivileges, ref previous, out returnLength);
                            // Success can still mean not all privileges were assigned; only a last
                            // error of 0 means the privilege is now enabled.
                            if (bRet == true && Marshal.GetLastWin32Error() == 0)
                            {
                                bResult = true;  // We claimed privilege
                                _alreadyClaimedPrivilege = true; // This will allow us to skip this step, if called multiple times
                            }
                            else
                            {
                                int iRetVal = Marshal.GetLastWin32Error();
                                HpLogger.Log.Verbose(String.Format("AdjustTokenPrivileges() failed with error {0}.", iRetVal));
                            }
                        }
                        else
                        {
                            int iRetVal = Marshal.GetLastWin32Error();
                            HpLogger.Log.Verbose(String.Format("LookupPrivilegeValue() failed with error {0}.", iRetVal));
                        }
                    }
                    else
                    {
                        int iRetVal = Marshal.GetLastWin32Error();
                        HpLogger.Log.Verbose(String.Format("OpenProcessToken() failed with error {0}.", iRetVal));
                    }
                }
                catch (Exception exc)
                {
                    HpLogger.Log.Verbose("Exception: " + exc.Message);
                }
                finally
                {
                    // The token handle is closed on every path, including exceptions.
                    if (hProcessToken != IntPtr.Zero)
                    {
                        NativeMethods.CloseHandle(hProcessToken);
                        hProcessToken = IntPtr.Zero;
                    }
                }
            }

            HpLogger.Log.TraceOut(String.Format("bStatus: {0}", bResult));
            return bResult;
        }


        /// <summary>
        /// This is what actually determines if we trust the authenticated variable.
        /// Gets the cert from the 'certdb' UEFI variable.   Ensures the cert is matched
        /// to the one intended for the auth var specified, and then verifies the auth var's
        /// signature using the cert that BIOS Settings installed for that purpose.
        /// </summary>
        /// <param name="sName">The BIOS settings-required name of the variable</param>
        /// <param name="sGuid">The BIOS settings-required vendor GUID of the variable</param>
        /// <param name="abyValue">The byte array containing the variable metadata and data</param>
        public static bool ValidateAuthVar(string sName, string sGuid, byte[] abyValue)
        {
            HpLogger.Log.TraceIn("sName: '" + sName + "', sGuid: '" + sGuid + "'");

            bool bStatus = false; // Start out with pessimism

            // Every step must pass in order: find the certificate, validate its chain, split the
            // value, verify the signature. Any failure logs a warning and returns false.
            X509Certificate2 authVarCert = GetCertForAuthVarFromDb(sName, sGuid);

            if (authVarCert != null)
            {
                if (AuthVarCertIsValid(authVarCert) == true)
                {
                    byte[] abyDataToVerify;
                    byte[] abySignature;
                    bStatus = GetDataToVerifyAndSignature(abyValue, out abyDataToVerify, out abySignature);

                    if (bStatus == true)
                    {
                        bStatus = VerifyAuthVarSignature(abyDataToVerify, abySignature, authVarCert);

                        if (bStatus == false)
                        {
                            HpLogger.Log.Warning("Authenticated variable '" + sName + "' is not validly signed.  HP TechPulse Smart Health values will not be updated.", LogEventID.E_TechPulse_Platform_Failed_Process_Installation);
                        }
                    }
                    else
                    {
                        HpLogger.Log.Warning("Authenticated variable '" + sName + "' is not correctly formatted.  HP TechPulse Smart Health values will not be updated.", LogEventID.E_TechPulse_Platform_Failed_Process_Installation);
                    }
                }
                else
                {
                    HpLogger.Log.Warning("Certificate in 'certdb' for authenticated variable '" + sName + "' is not valid.  HP TechPulse Smart Health values will not be updated.", LogEventID.E_TechPulse_Platform_Failed_Process_Installation);
                }
            }
            else
            {
                HpLogger.Log.Warning("Could not find certificate in 'certdb' for authenticated variable '"
                                        + sName
                                        + "'.  HP TechPulse Smart Health values will not be updated.", LogEventID.E_TechPulse_Platform_Failed_Process_Installation);
            }

            HpLogger.Log.TraceOut(string.Format("bStatus: {0}", bStatus));
            return bStatus;
        }


        /// <summary>
        /// Reads the 'certdb' UEFI variable and loops thru its contents to find the
        /// cert for the specified auth var, given the auth var's GUID and name.
        /// </summary>
        /// <param name="sName">The BIOS settings-defined name of the authentictaed variable</param>
        /// <param name="sGuid">The BIOS settings-defined GUID of the authenticated variable</param>
        private static X509Certificate2 GetCertForAuthVarFromDb(string sName, string sGuid)
        {
            HpLogger.Log.TraceIn("sName: '" + sName + "', sGuid: '" + sGuid + "'");

            X509Certificate2 authVarCert = null;
            // 10 KB is the largest certdb that can be read. GetUEFIAuthVariable shrinks the buffer
            // to the bytes actually returned, so later offsets index only real data.
            byte[] buffer = new byte[10 * 1024];

            // Grab the UEFI variable containing a list of authenticated variables and their signing certs
            if (GetUEFIAuthVariable(Global.CertDbUefiVarName, Global.CertDbUefiVarGuid, ref buffer))
            {
                try
                {
                    // The first UINT32 is used as the end offset of the table within the buffer.
                    // Entries are parsed from offset 4 while the index stays below it. For
                    // example, a value of 300 means entries occupying bytes 4 to 299.
                    int iTotalCertTableSize = BitConverter.ToInt32(buffer, 0);

                    int dataIndex = 4;

                    //  UINT32        CertTableSize;
                    //  CERT_MGMT[N]  CertEntry;

                    while (dataIndex < iTotalCertTableSize)
                    {
                        int peerCertTableIndex = dataIndex;

                        //   CERT_MGMT
                        //   {
                        //        EFI_GUID      AuthVarGuid;
                        //        UINT32        CertEntrySize;
                        //        UINT32        AuthVarNameSize;
                        //        UINT32        CertChainSize;
                        //        CHAR16[M]     AuthVarName;
                        //        UINT8         X509CertCount;
                        //        UINT8[K][D]   X509Certs;
                        //   };
                        byte[] authVarGuidBytes = new byte[16];
                        Array.Copy(buffer, dataIndex, authVarGuidBytes, 0, 16);
                        // The entry size is read before the GUID test so that a non-matching entry
                        // can be skipped. The next entry starts at this entry's start plus its
                        // size, not at wherever parsing stopped.
                        int thisCertTableEntrySize = BitConverter.ToInt32(buffer, dataIndex + 16);

                        //  EFI_GUID        AuthVarGuid;         // 16 bytes
                        Guid andThisAuthGuid = new Guid(authVarGuidBytes);
                        // The "B" format yields a braced, lowercase GUID. The caller's sGuid
                        // therefore has to include braces to match, in any letter case.
                        string andThisAuthGuidString = andThisAuthGuid.ToString("B");
                        if (String.Compare(sGuid, andThisAuthGuidString, true) == 0)
                        {
                            HpLogger.Log.Verbose("Found our auth var in " + Global.CertDbUefiVarName + " by GUID (" + sGuid + "). Will verify the name matches too.");
                            dataIndex += 16;

                            //  UINT32        CertEntrySize;       // 4 bytes, already read above
                            dataIndex += 4;

                            //  UINT32        AuthVarNameSize;     // 4 bytes
                            int authVarNameSize = BitConverter.ToInt32(buffer, dataIndex);
                            dataIndex += 4;
                            int cwTotalCertsSize = BitConverter.ToInt32(buffer, dataIndex);
                            dataIndex += 4;

                            // AuthVarNameSize counts UTF-16 characters, so the byte length is
                            // twice that. For example, a 6-character name takes 12 bytes.
                            byte[] andThisAuthName = new byte[authVarNameSize * 2];
                            Array.Copy(buffer, dataIndex, andThisAuthName, 0, authVarNameSize * 2);

                            // The name comparison is ordinal and case-sensitive. The GUID
                            // comparison above ignores case.
                            if (String.Compare(Encoding.Unicode.GetString(andThisAuthName), sName, false) == 0)
                            {
                                HpLogger.Log.Verbose("Confirmed this is definitely our cert because the name of the auth var (" + sName + ") matches too, along with GUID, above");

                                dataIndex += (authVarNameSize * 2);
                                byte x509CertCount = buffer[dataIndex];
                                dataIndex++;
                                // The loop breaks after the first certificate, so only the first
                                // of X509CertCount certificates is ever used. A count of zero
                                // leaves authVarCert null.
                                for (int cert = 0; cert < x509CertCount; cert++)
                                {
                                    //  BIOS says there are D number of certs per auth var, but in practice, we've only
                                    //  seen one/auth var, so that's all we support atm
                                    int lengthOfOurX509CertData = BitConverter.ToInt32(buffer, dataIndex);
                                    dataIndex += 4;

                                    byte[] abyOurX509CertData = new byte[lengthOfOurX509CertData];
                                    Array.Copy(buffer, dataIndex, abyOurX509CertData, 0, lengthOfOurX509CertData);

                                    authVarCert = new X509Certificate2(abyOurX509CertData);
                                    HpLogger.Log.Verbose("Found cert: '" + authVarCert.Subject + "'");
                                    break;
                                }

                                // We've found our auth var, so we're done
                                break;
                            }
                        }

                        // Prepare to examine the next entry in the cert table
                        dataIndex = peerCertTableIndex + thisCertTableEntrySize;
                    }
                }
                catch (Exception e)
                {
                    HpLogger.Log.Verbose("Exception parsing data from UEFI variable'" + Global.CertDbUefiVarName + "': " + e.Message + ". HP TechPulse Smart Health values will not be updated.");
                }
            }
            else
            {
                HpLogger.Log.Verbose("Did not find UEFI variable '" + Global.CertDbUefiVarName + "'. HP TechPulse Smart Health values will not be updated.");
            }

            HpLogger.Log.TraceOut("authVarCert.Subject: '" + authVarCert?.Subject + "'");
            return authVarCert;
        }


        /// <summary>
        /// Verifies signage of the cert.
        /// [[ HERE BE DRAGONS ]]   :-/
        /// Weirdly, there is also an underlying windows security component that still tries to
        /// check the validity of the signing cert - for revocation, etc, even when bypassed...
        /// There is no supported way that I have found to get around the underlying windows
        /// security bits trying to, say, call through to the CRL for the root cert (at 201.x.x.x, eg)
        /// Our option thus is to have our own internal root cert, similar to smartcomm (sccore, enablobiossettingsutility),
        /// which we will install ourselves under LocalMachine\Root, such that the underlying windows security 
        /// validation calls will succeed authoritatively from Root...
        /// We will remove our Intermediate and Root certs, once validation completes.
        /// </summary>
        private static bool AuthVarCertIsValid(X509Certificate2 authVarCert)
        {
            HpLogger.Log.TraceIn(authVarCert?.Subject ?? "");

            bool bValid = false;


            string sCN = authVarCert.GetNameInfo(X509NameType.SimpleName, false); //  Always the Common Name - Doc note re: 'false' vs 'true'
            // The common name is checked first. A certificate with a different CN never causes
            // certificates to be installed into the machine stores.
            if (String.Compare(sCN, SURERUN_CERT_COMMON_NAME, false) == 0) // case-sensitive
            {
                X509Chain chain = new X509Chain();
                EmbeddedResourceReader intermediateCertResource = new EmbeddedResourceReader(Global.TechPulseAuthVarIntermediateCertResourceName);
                byte[] abyIntermediateCert = intermediateCertResource.ResourceData;

                EmbeddedResourceReader rootCertResource = new EmbeddedResourceReader(Global.TechPulseAuthVarRootCertResourceName);
                byte[] abyRootCert = rootCertResource.ResourceData;

                bool bIntCertAlreadyInstalled = false;
                bool bRootCertAlreadyInstalled = false;
                // Must run before chain.Build so the bundled intermediate and root are in the
                // machine stores while the chain is built. The two flags record what was there
                // already, so the later uninstall removes only what this call added.
                InstallIntermediateAndRootCertsIfNeeded(abyIntermediateCert, abyRootCert, ref bIntCertAlreadyInstalled, ref bRootCertAlreadyInstalled);

                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                chain.ChainPolicy.VerificationTime = new DateTime(2020, 10, 31);
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                // Revocation is checked online for every element of the chain. Build can therefore
                // fail when no revocation information is reachable.
                bValid = chain.Build(authVarCert);

                if (bValid)
                {
                    // The chain must end in our own internally-defined root cert
                    if (chain.ChainElements[chain.ChainElements.Count - 1].Certificate.RawData.SequenceEqual(abyRootCert))
                    {
                        HpLogger.Log.Verbose("X509Chain.Build() built a chain ending in our internal root.  Treating as valid chain.");
                        bValid = true;
                    }
                    else
                    {
                        HpLogger.Log.Verbose("X509Chain.Build() did built a chain NOT ending in our internal root.  Treating as INVALID chain.");
                        bValid = false;
                    }
                }
                else if (chain.ChainStatus.Length >= 1)
                {
                    HpLogger.Log.Verbose(string.Format("Certificate failed validation. Status = {0}", chain.ChainStatus[0].Status));
                }
                else
                {
                    HpLogger.Log.Verbose("Certificate failed validation, but no chain status returned.");
                }

                // Runs whether or not Build succeeded, with the flags from the install step.
                // Certificates that were present before this check stay in the stores.
                UninstallIntermediateAndRootCertsIfNeeded(abyIntermediateCert, abyRootCert, bIntCertAlreadyInstalled, bRootCertAlreadyInstalled);
            }
            else
            {
                HpLogger.Log.Verbose("The certificate in certdb for the 'Update' authenticated variable has CN = '" + sCN +"'. Expecting 'surerun.example'");
            }

            HpLogger.Log.TraceOut(string.Format("bValid = {0}", bValid));
            return bValid;
        }


        /// <summary>
        /// Installs our intermediate and root certs into the local machine stores, unless already present.
        /// </summary>
        /// <param name="bIntCertAlreadyInstalled">Whether our intermediate cert was also already installed apriori</param>
        /// <param name="bRootCertAlreadyInstalled">Whether our root cert was also already installed apriori</param>
        private static void InstallIntermediateAndRootCertsIfNeeded(byte[] abyIntCert, byte[] abyRootCert, ref bool bIntCertAlreadyInstalled, ref bool bRootCertAlreadyInstalled)
        {
            HpLogger.Log.TraceIn();

            X509Store intCertStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            X509Store rootCertStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                X509Certificate2 intCert = new X509Certificate2(abyIntCert);
                X509Certificate2 rootCert = new X509Certificate2(abyRootCert);

                // Presence is checked by raw bytes, not by subject, so a different certificate
                // with the same subject does not count as installed.
                bIntCertAlreadyInstalled = IsCertInStore(intCert, intCertStore);
                bRootCertAlreadyInstalled = IsCertInStore(rootCert, rootCertStore);

                if (bIntCertAlreadyInstalled)
                {
                    HpLogger.Log.Verbose("Intermediate cert '" + intCert.Subject + "' present beforehand.  No need to install.");
                }
                else
                {
                    HpLogger.Log.Verbose("Installing our intermediate cert '" + intCert.Subject + "' into intermediate CA store.");
                    intCertStore.Open(OpenFlags.ReadWrite);
                    intCertStore.Add(new X509Certificate2(abyIntCert));
                    intCertStore.Close();
                }

                if (bRootCertAlreadyInstalled)
                {
                    HpLogger.Log.Verbose("Root cert '" + rootCert.Subject + "' present beforehand.  No need to install.");
                }
                else
                {
                    HpLogger.Log.Verbose("Installing our root cert '" + rootCert.Subject + "' into trusted root CA store.");
                    rootCertStore.Open(OpenFlags.ReadWrite);
                    rootCertStore.Add(new X509Certificate2(abyRootCert));
                    rootCertStore.Close();
                }
            }
            catch (Exception e)
            {
                HpLogger.Log.Error("Exception adding cert to store: " + e.Message, LogEventID.E_TechPulse_Platform_Failed_Process_Installation);
            }

            HpLogger.Log.TraceOut();
        }


        /// <summary>
        /// Loops thru all certs in a given store to find a specific cert.
        /// </summary>
        private static bool IsCertInStore(X509Certificate2 cert, X509Store store)
        {
            HpLogger.Log.TraceIn("cert: '" + cert.Subject + "', store: '" + store.Name + "'");

            bool bStatus = false;

            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Enumerator certEnumerator = store.Certificates.GetEnumerator();
                while (certEnumerator.MoveNext())
                {
                    X509Certificate2 thisCert = certEnumerator.Current;

                    // An exact DER byte match is required. Equal subjects or thumbprints alone are
                    // not what is tested.
                    if (thisCert.RawData.SequenceEqual(cert.RawData))
                    {
                        bStatus = true;
                        break;
                    }
                }
                store.Close();
            }
            catch (Exception e)
            {
                HpLogger.Log.Error("Exception looking for cert '" + cert.Subject + "' in store '" + store.Name + "': " + e.Message, LogEventID.E_TechPulse_Platform_Failed_Process_Installation);
            }

            HpLogger.Log.TraceOut(string.Format("bStatus = {0}", bStatus));
            return bStatus;
        }


        /// <summary>
        /// Removes our intermediate and root certs from the local machine stores, unless they were present beforehand.
        /// </summary>
        private static void UninstallIntermediateAndRootCertsIfNeeded(byte[] abyIntCert, byte[] abyRootCert, bool bIntCertAlreadyInstalled, bool bRootCertAlreadyInstalled)
        {
            HpLogger.Log.TraceIn();

            X509Store intCertStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            X509Store rootCertStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            // If the cert was already installed, leave it there - don't uninstall it.
            // And, if the cert was not already installed, remove it once it's no longer needed.
            if (!bIntCertAlreadyInstalled)
            {
                HpLogger.Log.Verbose("Removing our intermediate cert from intermediate CA store.");
                RemoveCertFromStore(new X509Certificate2(abyIntCert), intCertStore);
            }

            if (!bRootCertAlreadyInstalled)
            {
                HpLogger.Log.Verbose("Removing our root cert from trusted root CA store.");
                RemoveCertFromStore(new X509Certificate2(abyRootCert), rootCertStore);
            }

            HpLogger.Log.TraceOut();
        }


        /// <summary>
        /// Removes a cert from the given store.
        /// </summary>
        private static void RemoveCertFromStore(X509Certificate2 cert, X509Store store)
        {
            HpLogger.Log.TraceIn("cert: '" + cert.Subject + "',  store: '" + store.Name + "'");

            try
            {
                store.Open(OpenFlags.ReadWrite);
                // Removal is matched by certificate. A failure is logged only at verbose level and
                // does not change the validation result.
                store.Remove(cert);
                store.Close();
            }
            catch (Exception e)
            {
                HpLogger.Log.Verbose("Exception deleting cert '" + cert.Subject + "' from store '" + store.Name + "': " + e.Message);
            }

            HpLogger.Log.TraceOut();
        }


        /// <summary>
        /// This function figures out which portion of the content of the 'MSInfo' authenticated variable
        /// is signed, and thus should be digitally authenticated, and which portion is the signature of that data.
        /// To get the data we want, we have to take a substring of the data read from the 'Update' auth var.
        /// Conversely, to get the signature, we have to take a substring of the auth var...   :-/
        /// </summary>
        /// <param name="abyValue">The content of the 'MSInfo' authenticated variable</param>
        /// <param name="abyDataToVerify">Out parm - the subset of abyValue that is claimed to be signed</param>
        /// <param name="abySignature">Out parm = the subset of abyValue that is its claimed signature</param>
        private static bool GetDataToVerifyAndSignature(byte[] abyValue, out byte[] abyDataToVerify, out byte[] abySignature)
        {
            HpLogger.Log.TraceIn();

            bool bStatus = false; // Automatically a pessimist
            abyDataToVerify = null;
            abySignature = null;

            try
            {
                // Base64-encoded signature ends with a semicolon;  so strip it off before processing
                UnicodeEncoding unicode = new UnicodeEncoding();
                // The whole variable is decoded as UTF-16. An odd byte count leaves a trailing
                // partial character.
                string sBase64EncodedValue = unicode.GetString(abyValue, 0, abyValue.Length);
                // Only one trailing semicolon is removed, so that the signature becomes the last
                // field. For example, "a;b;c;d;e;SIG;" becomes "a;b;c;d;e;SIG".
                if (sBase64EncodedValue.EndsWith(';'.ToString()))
                {
                    sBase64EncodedValue = sBase64EncodedValue.Substring(0, sBase64EncodedValue.Length - 1);
                }
                
                // Make sure the content is what we think it should be...
                int iCountOfFields = sBase64EncodedValue.Split(';').Length;
                // Split returns the number of fields, which is the number of delimiters plus one.
                // At least six fields means at least five semicolons once the trailing one is
                // gone.
                if (iCountOfFields >= 6)
                {
                    // We want everything up to and including the last semicolon - that is our return value
                    int iLastDelimIndex = sBase64EncodedValue.LastIndexOf(';');
                    // The signed data runs up to and including the last semicolon. In the example
                    // "a;b;c;d;e;SIG", it is "a;b;c;d;e;" and the signature text is "SIG".
                    string sDataToVerify = sBase64EncodedValue.Substring(0, iLastDelimIndex + 1); // Include the last semicolon
                    // The data is re-encoded as UTF-16 little-endian, so the signature must have
                    // been made over those UTF-16 bytes, not over ASCII or UTF-8.
                    abyDataToVerify = unicode.GetBytes(sDataToVerify);


                    // Now we want to get everything after the last semicolon, and that will be b64-encoded crypto signature!
                    string sBase64Signature = (sBase64EncodedValue.Substring(iLastDelimIndex + 1, sBase64EncodedValue.Length - iLastDelimIndex - 1));

                    try
                    {
                        // A signature that is not valid base64 makes the whole check fail rather
                        // than throw.
                        abySignature = Convert.FromBase64String(sBase64Signature);
                        bStatus = true; // We got signature;  we got the signed data;   we are happy!
                    }
                    catch (Exception e2)
                    {
                        HpLogger.Log.Verbose("Exception base64-decoding the signature: {0}", e2.Message);
                        abySignature = null;
                        bStatus = false; 
                    }

                }
                else
                {
                    HpLogger.Log.Verbose(string.Format("Auth var must contain at least six components, but only contains {0}.  Full value: '{1}'", iCountOfFields, sBase64EncodedValue));
                    bStatus = false;
                }
            }
            catch (Exception e)
            {
                HpLogger.Log.Verbose("Exception retrieving data to verify: {0}", e.Message);
                abyDataToVerify = null;
                bStatus = false;
            }

            HpLogger.Log.TraceOut(string.Format("bStatus = {0}", bStatus));
            return bStatus;
        }


        /// <summary>
        /// Verify, using the passed-in cert, that the passed-in signed, base64-encoded auth var
        /// has a valid digital signature using that cert.
        /// </summary>
        /// <param name="abyDataToVerify">The auth var content</param>
        /// <param name="abySignature">The signed, base64-encoded signature</param>
        /// <param name="authVarCert">The signing certificate that claims to have signed the signature</param>
        /// <returns>Status of whether digital signature is valid for the data</returns>
        private static bool VerifyAuthVarSignature(byte[] abyDataToVerify, byte[] abySignature, X509Certificate2 authVarCert)
        {
            HpLogger.Log.TraceIn();

            bool bValid = false; // Antonym for optimist

            //  Convert the certificate public key into something (RSACryptoServiceProvider instance) we can use for the verification
            RSACryptoServiceProvider rsaAuthVar = new RSACryptoServiceProvider(3072);
            RSAParameters rsaParams;
            using (RSA certKeyToVerify = authVarCert.GetRSAPublicKey())
            {
                // A certificate without an RSA public key cannot verify anything, so the signature
                // step is skipped.
                if (certKeyToVerify == null)
                {
                    bValid = false;
                }
                else
                {
                    rsaParams = certKeyToVerify.ExportParameters(false);
                    rsaAuthVar.ImportParameters(rsaParams);
                    bValid = true;
                }
            }

            if (bValid)
            {
                try
                {
                    // With the "SHA256" name, VerifyData hashes the data with SHA-256 and checks a
                    // PKCS#1 v1.5 signature. A malformed signature returns false or throws, and
                    // both lead to false.
                    bValid = rsaAuthVar.VerifyData(abyDataToVerify, "SHA256", abySignature);
                }
                catch (Exception e)
                {
                    HpLogger.Log.Verbose("Exception validating signature of 'Update' authenticated variable: " + e.Message + ".");
                    bValid = false;
                }
            }

            HpLogger.Log.TraceOut(string.Format("bStatus = {0}", bValid));
            return bValid;
        }


    }

}
