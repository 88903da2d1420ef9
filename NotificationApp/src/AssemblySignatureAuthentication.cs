using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NotificationApp.Helper;

namespace NotificationApp
{
    /// <summary>
    /// Authenticode checks of the pipe server's binary against this app's own signer (Windows only).
    /// </summary>
    public class AssemblySignatureAuthentication
    {
        /// <summary>
        /// The single instance.
        /// </summary>
        public static readonly AssemblySignatureAuthentication Instance = new AssemblySignatureAuthentication();

        /// <summary>
        /// The subject of the certificate that signed the file; false when it is not signed.
        /// </summary>
        public bool GetPublisher(string filePath, out string publisher)
        {
            try
            {
                publisher = X509Certificate.CreateFromSignedFile(filePath).Subject;
                return true;
            }
            catch (CryptographicException)
            {
                publisher = null;
                return false;
            }
        }

        /// <summary>
        /// True when WinVerifyTrust accepts the file's signature and its signer is expectedPublisher.
        /// filePath may be a service command line whose program path is quoted.
        /// </summary>
        public bool ValidateSignaturesFromAssembly(string filePath, string expectedPublisher)
        {
            if (filePath.StartsWith("\""))
            {
                filePath = filePath.Substring(1, filePath.IndexOf('"', 1) - 1);
            }

            var fileInfo = new NativeMethods.WinTrustFileInfo
            {
                cbStruct = Marshal.SizeOf(typeof(NativeMethods.WinTrustFileInfo)),
                pcwszFilePath = filePath,
            };
            IntPtr file = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                Marshal.StructureToPtr(fileInfo, file, false);
                var data = new NativeMethods.WinTrustData
                {
                    cbStruct = Marshal.SizeOf(typeof(NativeMethods.WinTrustData)),
                    dwUIChoice = NativeMethods.WTD_UI_NONE,
                    dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
                    pFile = file,
                };
                if (NativeMethods.WinVerifyTrust(IntPtr.Zero, NativeMethods.WintrustActionGenericVerifyV2, ref data) != 0)
                {
                    return false;
                }
            }
            finally
            {
                Marshal.DestroyStructure(file, typeof(NativeMethods.WinTrustFileInfo));
                Marshal.FreeHGlobal(file);
            }

            return GetPublisher(filePath, out string publisher) && publisher == expectedPublisher;
        }
    }
}
