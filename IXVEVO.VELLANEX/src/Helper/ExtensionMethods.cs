/*
 * Maps a NativeMethods.RegistryRoots value to the matching RegistryHive, one case per supported
 * root.
 */
using Microsoft.Win32;
using IXVEVO.VELLANEX.Logger;
using System; 

namespace IXVEVO.VELLANEX.Helper
{
    public static class ExtensionMethods
    {     
        public static RegistryHive ConvertToRegistryHive(this NativeMethods.RegistryRoots root)
        {
            RegistryHive regHive;
            switch (root)
            {
                case NativeMethods.RegistryRoots.HKEY_CLASSES_ROOT:
                    regHive = RegistryHive.ClassesRoot;
                    break;
                case NativeMethods.RegistryRoots.HKEY_CURRENT_CONFIG:
                    regHive = RegistryHive.CurrentConfig;
                    break;
                case NativeMethods.RegistryRoots.HKEY_CURRENT_USER:
                    regHive = RegistryHive.CurrentUser;
                    break;
                case NativeMethods.RegistryRoots.HKEY_LOCAL_MACHINE:
                    regHive = RegistryHive.LocalMachine;
                    break;
                case NativeMethods.RegistryRoots.HKEY_USERS:
                    regHive = RegistryHive.Users;
                    break;
                // Any other root value is logged and rejected with an ArgumentException that
                // carries no message.
                default:
                    HpLogger.Log.Verbose("Registry key with invalid hive: " + root);
                    throw new ArgumentException();
            }
            return regHive;
        }        
    }
}
