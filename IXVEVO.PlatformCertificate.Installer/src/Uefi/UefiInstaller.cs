using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using Org.BouncyCastle.X509;
using static IXVEVO.PlatformCertificate.Installer.Uefi.UefiUtilities;
using IXVEVO.PlatformCertificate.Shared.Installer.CustomException;
using IXVEVO.PlatformCertificate.Shared.Installer.Config;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Security.Authentication;
using IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods;

namespace IXVEVO.PlatformCertificate.Installer.Uefi
{
    /// <summary>
    /// Reads, writes and deletes firmware variables under one fixed vendor GUID. Every call enables
    /// the system environment privilege first and closes the token handle afterward.
    /// </summary>
    public class UefiInstaller : IUefiInstaller
    {
        #region Properties
        private readonly IKernelWrapperService _kernelWrapperService;
        private readonly IServerCoreApiService _serverCoreApiService;
        /// <summary>
        /// The token handle of this instance, open between EnablePrivileges and DisablePrivileges.
        /// </summary>
        private nint _tokenHandle = IntPtr.Zero;
        private readonly ILoggerAdapter _logger;
        #endregion

        #region Constructors
        public UefiInstaller(
			IKernelWrapperService kernelWrapperService = null,
			IServerCoreApiService serverCoreApiService = null,
            ILoggerAdapter logger = null)
        {
            _kernelWrapperService = kernelWrapperService ?? new KernelWrapperService();
            _serverCoreApiService = serverCoreApiService ?? new ServerCoreApiService();
            _logger = logger ?? NullLoggerAdapter.Instance;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Sets the UEFI firmware variable containing the Platform Certificate
        /// </summary>
        public bool SetVariable(byte[] certificateBytes)
        {
			var certificateSize = (uint) certificateBytes.Length;
			// A zero-length array gives a zero-size allocation. Writing zero bytes deletes the
			// variable instead of storing it.
			IntPtr buffer = Marshal.AllocHGlobal((int)certificateSize); // Allocate unmanaged memory
			bool succeeded = false; // flag that can be used by the finally block to determine if the rollback is required

			try
			{
				// Copy the byte array into unmanaged memory
				Marshal.Copy(certificateBytes, 0, buffer, certificateBytes.Length);
				
				// Privileges are enabled only after the copy. The finally block still calls
				// DisablePrivileges even when enabling failed before a token was opened.
				EnablePrivileges();
				
				// The GUID is passed in lower case. The same form is used in every call here, so
				// reads and writes address the same variable.
				succeeded = _kernelWrapperService.SetFirmwareEnvironmentVariableA(
					"HpPlatformCertificateBase",
					"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
					buffer,
					certificateSize
				);

				if(!succeeded)
				{
					_logger.Error("Failed to set firmware variable.");
				}
			}
			catch (Exception ex)
			{
				// The original exception type and stack are not kept; only the message goes into
				// the wrapper.
				throw new CertificateInstallerException("Exception caught while setting firmware variable. Reason: " + ex.Message);
			}
			finally
			{
				// The buffer is zeroed before it is freed, so the certificate bytes do not stay in
				// freed unmanaged memory.
				DisablePrivileges();
				// fill the memory with zeros to prevent probing for the certificate
				_ = _kernelWrapperService.FillMemory(buffer, certificateSize, 0);
				// free the memory
				Marshal.FreeHGlobal(buffer);
			}

			return succeeded;
        }

		/// <summary>
		/// Loads the Platform Certificate from the UEFI firmware variable.
		/// </summary>
		public X509V2AttributeCertificate LoadPlatformCertificate(uint bufSize)
		{
			// represents the memory buffer allocated to read the variable contents
			IntPtr buffer = Marshal.AllocHGlobal((int) bufSize);

			// Null is returned when the variable is missing, too large or unreadable. Only a parse
			// failure or exception throws.
			X509V2AttributeCertificate certificate = null;

			// maximum allowed certificate size
			const int maxSize = 39 * 1024;

			try
			{
				EnablePrivileges();

				// represents the actual number of bytes written into the buffer by the call to GetFirmwareEnvironmentVariable
				uint nBytes;
				// error code if something fails
				int lastError;
				// flag used to check if the buffer size should be increased
				bool retry;
				// The buffer grows in 3 KB steps while the API reports ERROR_INSUFFICIENT_BUFFER.
				// With a 3 KB start, that means at most 12 tries, up to 36 KB; a bufSize above 39
				// KB ends the loop.
				do
				{
					nBytes = _kernelWrapperService.GetFirmwareEnvironmentVariableA(
						"HpPlatformCertificateBase", 
						"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(), 
						buffer,
						bufSize
					);

					// A zero return means failure. The error code must be read right after the
					// native call, before other calls can overwrite it.
					var succeeded = nBytes != 0;
					
					lastError = Marshal.GetLastWin32Error();

					// check that the call to the native method failed because the buffer is too small
					// lastError 122 == ERROR_INSUFFICIENT_BUFFER
					retry = lastError == 122 && !succeeded;

					if (retry)
					{
						// increase the buffer size
						bufSize += 3 * 1024;
						// deallocate the memory
						Marshal.FreeHGlobal(buffer);
						// reallocate the memory using the new buffer size
						buffer =  Marshal.AllocHGlobal((int) bufSize);
					}
				}
				while (retry && bufSize <= maxSize);

				// The error branches are checked in order. A variable that is still too big when
				// the limit is reached is reported as exceeding the maximum.
				if (nBytes == 0)
				{
					// check if the variable does not exist
					// lastError 203 = ERROR_ENVVAR_NOT_FOUND
					if (lastError == 203)
					{
						_logger.Verbose("UEFI variable does not exist. Proceeding without reading it.");
					}
					else if (bufSize > maxSize)
					{
						_logger.Verbose("Buffer size exceeded maximum limit. Proceeding without reading it.");
					}
					else if (lastError != 122)
					{
						_logger.Verbose(
							"Failed to get UEFI variable content. Error code: {LastError}." +
							"Proceeding without reading it.", lastError);
					}
				}
				else
				{
					// convert the unmanaged memory (buffer) into the managed buffer
					byte[] managedBuffer = new byte[nBytes];
					// Only the bytes the firmware returned are copied, not the whole buffer.
					Marshal.Copy(buffer, managedBuffer, 0, (int) nBytes);

					// Loads the certificate from UEFI Variable
					certificate = new X509V2AttributeCertificate(managedBuffer);
				}

			}
			catch (Exception ex)
			{
				throw new CertificateInstallerException("Exception caught while getting firmware variable. Reason: " + ex.Message);
			}
			finally
			{
				// bufSize has the last allocation's size here, so the whole current buffer is
				// zeroed.
				DisablePrivileges();
				// fill the memory with zeros to prevent probing for the previous certificate
				_kernelWrapperService.FillMemory(buffer, bufSize, 0);
				
				// free the memory
				Marshal.FreeHGlobal(buffer);
			}

			return certificate;
		}

		/// <summary>
		/// Deletes the UEFI Platform Certificate firmware variable
		/// </summary>
		/// <returns>True if deletion succeeds</returns>
		public bool DeleteVariable()
		{
			// Without this, an enable or lookup failure would throw, and the result would be
			// false.
			bool succeeded = false;

			_logger.Information("Deleting Platform Certificate Bundle from UEFI variable");

			try
			{
				EnablePrivileges();

				// Test if there is an existing Platform Certificate
				const uint bufSize = 3072;
				IntPtr ptrPlatformCert = Marshal.AllocHGlobal((int)bufSize);

				try
				{
					uint bytesRead = _kernelWrapperService.GetFirmwareEnvironmentVariableA(
						"HpPlatformCertificateBase",
						"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
						ptrPlatformCert,
						bufSize
					);

					var certificateExists = bytesRead != 0;
					int lastError = Marshal.GetLastWin32Error();

					// check if the variable does not exist
					// lastError 203 = ERROR_ENVVAR_NOT_FOUND
					if (!certificateExists && lastError == 203)
					{
						_logger.Information("UEFI variable {VariableName} does not exist, nothing to delete", "HpPlatformCertificateBase");
						// A variable that is already absent counts as successfully deleted.
						return true;
					}

					// Delete the existing Platform Certificate variable
					succeeded = _kernelWrapperService.SetFirmwareEnvironmentVariableA(
						"HpPlatformCertificateBase",
						"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
						IntPtr.Zero,
						0
					);

					if (succeeded)
					{
						_logger.Information("Successfully deleted UEFI variable {VariableName}", "HpPlatformCertificateBase");
					}
					else
					{
						_logger.Error("Failed to delete UEFI variable {VariableName}", "HpPlatformCertificateBase");
					}
				}
				finally
				{
					// fill the memory with zeros to prevent probing for the previous certificate
					_ = _kernelWrapperService.FillMemory(ptrPlatformCert, bufSize, 0);
					// free the memory
					Marshal.FreeHGlobal(ptrPlatformCert);
				}
			}
			catch (Exception ex)
			{
				throw new CertificateInstallerException("Exception caught while deleting firmware variable. Reason: " + ex.Message);
			}
			finally
			{
				DisablePrivileges();
			}

			return succeeded;
		}
		
		/// <summary>
		/// Deletes a raw UEFI variable by name in the same UEFI namespace used by certificate utilities.
		/// </summary>
		/// <param name="variableName">UEFI variable name to delete.</param>
		/// <returns>True if deletion succeeds.</returns>
		public bool DeleteRawVariable(string variableName)
		{
			var succeeded = false;

			try
			{
				EnablePrivileges();

				const uint bufSize = 3072;
				var ptrExistingVar = Marshal.AllocHGlobal((int)bufSize);

				try
				{
					// The buffer is zeroed first so no leftover memory is read back if the call
					// writes only part of it.
					_kernelWrapperService.FillMemory(ptrExistingVar, bufSize, 0);

					var bytesRead = _kernelWrapperService.GetFirmwareEnvironmentVariableA(
						variableName,
						"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
						ptrExistingVar,
						bufSize
					);

					var varExists = bytesRead != 0;
					var lastError = Marshal.GetLastWin32Error();

					if (!varExists && lastError == 203)
					{
						_logger.Information("UEFI variable {VariableName} does not exist, nothing to delete", variableName);
						return true;
					}

					succeeded = _kernelWrapperService.SetFirmwareEnvironmentVariableA(
						variableName,
						"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
						IntPtr.Zero,
						0
					);

					if (succeeded)
					{
						_logger.Information("Successfully deleted UEFI variable {VariableName}", variableName);
					}
					else
					{
						_logger.Error("Failed to delete UEFI variable {VariableName}", variableName);
					}
				}
				finally
				{
					_kernelWrapperService.FillMemory(ptrExistingVar, bufSize, 0);
					Marshal.FreeHGlobal(ptrExistingVar);
				}
			}
			catch (Exception ex)
			{
				throw new CertificateInstallerException($"Exception caught while deleting firmware variable {variableName}. Reason: {ex.Message}");
			}
			finally
			{
				DisablePrivileges();
			}

			return succeeded;
		}

		/// <summary>
		/// Sets a raw UEFI variable by name in the same UEFI namespace used by certificate utilities.
		/// </summary>
		/// <param name="bytes">Bytes to write.</param>
		/// <param name="variableName">UEFI variable name.</param>
		/// <returns>True if write succeeds.</returns>
		public bool SetRawVariable(byte[] bytes, string variableName)
		{
			var variableSize = (uint)bytes.Length;
			var buffer = Marshal.AllocHGlobal((int)variableSize);
			var succeeded = false;

			try
			{
				Marshal.Copy(bytes, 0, buffer, bytes.Length);

				EnablePrivileges();

				succeeded = _kernelWrapperService.SetFirmwareEnvironmentVariableA(
					variableName,
					"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
					buffer,
					variableSize
				);

				if (!succeeded)
				{
					_logger.Error("Failed to set firmware variable {VariableName}.", variableName);
				}
			}
			catch (Exception ex)
			{
				throw new CertificateInstallerException($"Exception caught while setting firmware variable {variableName}. Reason: {ex.Message}");
			}
			finally
			{
				DisablePrivileges();
				_ = _kernelWrapperService.FillMemory(buffer, variableSize, 0);
				Marshal.FreeHGlobal(buffer);
			}

			return succeeded;
		}


        /// <summary>
        /// Reads a raw UEFI variable by name from the same UEFI namespace used by certificate utilities.
        /// </summary>
        /// <param name="variableName">UEFI variable name.</param>
        /// <returns>Raw variable bytes or null if not found.</returns>
		public byte[] GetRawVariable(string variableName)
		{
			// Unlike LoadPlatformCertificate, failures here are logged and return null instead of
			// throwing. Null means not found, too large or failed.
			var bufSize = 3 * 1024;
			var buffer = Marshal.AllocHGlobal(bufSize);
			byte[] variableBytes = null;

			try
			{
				EnablePrivileges();

				var maxSize = 39 * 1024;
				bool success;
				uint bytesRead;
				int lastError;

				// The growth rule is the same as in LoadPlatformCertificate: 3 KB steps while the
				// buffer is too small, stopping once the size passes 39 KB.
				do
				{
					_kernelWrapperService.FillMemory(buffer, (uint)bufSize, 0);
					
					bytesRead = _kernelWrapperService.GetFirmwareEnvironmentVariableA(
						variableName,
						"{B44ED025-A047-4312-9E62-A1C3ACC8684D}".ToLower(),
						buffer,
						(uint)bufSize
					);

					success = bytesRead != 0;
					lastError = Marshal.GetLastWin32Error();

					if (!success && lastError == 122)
					{
						bufSize += 3 * 1024;
						Marshal.FreeHGlobal(buffer);
						buffer = Marshal.AllocHGlobal(bufSize);
					}
				}
				while (!success && lastError == 122 && bufSize <= maxSize);

				if (success)
				{
					variableBytes = new byte[bytesRead];
					Marshal.Copy(buffer, variableBytes, 0, (int)bytesRead);
				}
				else if (lastError != 203) // Not "variable not found"
				{
					_logger.Verbose("Failed to read UEFI variable {VariableName}. Error code: {LastError}.", variableName, lastError);
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Exception caught while reading UEFI variable {VariableName}. Reason: {Message}", variableName, ex.Message);
			}
			finally
			{
				DisablePrivileges();
				_kernelWrapperService.FillMemory(buffer, (uint)bufSize, 0);
				Marshal.FreeHGlobal(buffer);
			}

			return variableBytes;
		}
        #endregion
        
        #region Private Functions
        /// <summary>
        /// Enables permission to set UEFI firmware variables
        /// </summary>
        private void EnablePrivileges()
        {
            // 0x20 | 0x8 asks for TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY. Firmware variable APIs
            // fail without SeSystemEnvironmentPrivilege enabled on the process token.
            if (!_serverCoreApiService.OpenProcessToken(Process.GetCurrentProcess().Handle, 0x20 | 0x8, out _tokenHandle))
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to open process token handle");

			TokenPrivileges tokenPriv = new()
			{
				PrivilegeCount = 1,
				Privileges = new LuidAndAttributes[1]
			};

			// 2 is SE_PRIVILEGE_ENABLED.
			tokenPriv.Privileges[0].Attributes = 2; // Enabled
			if (!_serverCoreApiService.LookupPrivilegeValue(null, "SeSystemEnvironmentPrivilege", out tokenPriv.Privileges[0].Luid))
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to open lookup shutdown privilege");

			// AdjustTokenPrivileges can return true without assigning the privilege. That case is
			// not detected here, so it shows up later as a failed firmware call.
			if (!_serverCoreApiService.AdjustTokenPrivileges(_tokenHandle, false, ref tokenPriv, 0, IntPtr.Zero, IntPtr.Zero))
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to adjust process token privileges");
		}

		/// <summary>
		/// Disables permission to set UEFI firmware variables
		/// </summary>
		private void DisablePrivileges()
		{
            // Only the token handle is closed; the privilege stays enabled on the process. The
            // field is reset, so a later call never closes the same handle again.
            if (_tokenHandle != IntPtr.Zero)
            {
                _kernelWrapperService.CloseHandle(_tokenHandle);
                _tokenHandle = IntPtr.Zero;
            }
		}
		#endregion
	}
}
