/*
 * Keeps one registry key in line with a list of expected values, reading and writing through an
 * injected IRegistryKeyHelper in the 64-bit view. CheckIfValuesHaveChanged reads each expected
 * value and compares it with Equals, stopping at the first mismatch. SetRegistryValues writes
 * every value: it deletes those typed AbsentRegistryValue, and for optional-value lists it writes
 * a stored or first allowed datum. Reset writes once, then checks and writes again on a mismatch.
 * Read failures become an AbsentRegistryValue instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Security;

using Microsoft.Win32;

using IXVEVO.VELLANEX.WinRegistry;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Util;
using IXVEVO.VELLANEX.Watcher.Data;
using HP.HP.BIOSConfigUtility.Model.Data;
using HP.HP.BIOSConfigUtility.Model.Data.Constant;

using static IXVEVO.VELLANEX.Helper.ExtensionMethods;
using static IXVEVO.VELLANEX.Watcher.WatchedMemberDetails;
using static IXVEVO.VELLANEX.Watcher.WatchedMemberStatus;
using IXVEVO.VELLANEX.Interfaces.Helper;

namespace IXVEVO.VELLANEX.Watcher
{
    public class RegistryKeyItem : RegistryListenerHelper
    {
        private readonly IRegistryKeyHelper _registryKeyHelper;

        public RegistryKeyItem(
            IRegistryKeyHelper registryKeyHelper,
            Helper.NativeMethods.RegistryRoots registryRoot,
            String registryKey,
            List<RegistryValue> registryValues)
            : base(registryRoot, registryKey)

        {
            _registryKeyHelper = registryKeyHelper;
            // A null list becomes empty, so the check reports no change and a write does nothing.
            RegistryValues = registryValues ?? new List<RegistryValue>();
        }

        public List<RegistryValue> RegistryValues { get; private set; }

        /// <summary>
        /// Built on each read from the root's enum name, a backslash and the key path.
        /// </summary>
        public string Name { get { return registryRoot.ToString() + "\\" + registryKey; } }

        public void Reset()
        {
            // Writes unconditionally, then rewrites once more only if a value still reads back
            // different; it does not loop until the values match.
            SetRegistryValues();
            ValidateAndEnforceRegistryValues();
        }

        public virtual void SetRegistryValues()
        {
            foreach (RegistryValue value in RegistryValues)
            {
                WriteToRegistry(value, registryRoot, registryKey);
            }
        }

        public virtual void ValidateAndEnforceRegistryValues()
        {
            if (CheckIfValuesHaveChanged())
            {
                SetRegistryValues();
            }
        }

        public virtual bool CheckIfValuesHaveChanged()
        {
            HpLogger.Log.TraceIn("Checking values in reg key: " + registryKey);

            bool valueMismatch = false;

            foreach (RegistryValue value in RegistryValues)
            {
                // Exact type comparison, so only an AbsentRegistryValue itself, not a subclass,
                // counts as a value that should be missing; the flag only controls the read
                // warnings.
                bool valueShouldExist = value.GetType() != typeof(AbsentRegistryValue);

                RegistryValue registryValueInRegistry = ReadFromRegistry(value, registryRoot, registryKey, valueShouldExist);

                // The expected value's Equals decides the match. The value read is never null,
                // because ReadFromRegistry substitutes an AbsentRegistryValue.
                if (!value.Equals(registryValueInRegistry))
                {
                    HpLogger.Log.Verbose($"Reg value data has changed!  Key:'{registryKey}'; Value Name:'{value.Name}';  Manifest Data:'{value.Data}"
                        + $"'; Actual Data: '{registryValueInRegistry.Data}'; Manifest Type:'{value.Type}'; Actual Type: '{registryValueInRegistry.Type}'");
                    valueMismatch = true;
                    // The remaining values are not read, since one difference is enough to rewrite
                    // all of them.
                    break;
                }
            }
            HpLogger.Log.TraceOut(valueMismatch.ToString());

            return valueMismatch;
        }

        public virtual bool WriteToRegistry(RegistryValue registryValue, Helper.NativeMethods.RegistryRoots hive, string keyPath)
        {
            bool bWriteSuccess = false;
            HpLogger.Log.TraceIn($"Hive: '{hive}'. keyPath: '{keyPath}'. value name: {registryValue.Name}");
            try
            {                
                // Ensures the key path exists before any set or delete, so the key is created even
                // when the value is only to be deleted.
                _registryKeyHelper.CheckOrCreateSubKey(
                    hive.ConvertToRegistryHive(), 
                    RegistryView.Registry64, 
                    keyPath, 
                    RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (registryValue.GetType() == typeof(AbsentRegistryValue))
                {
                    HpLogger.Log.Verbose("Deleting forbidden registry value. Value name: " + registryValue.Name);
                    _registryKeyHelper.DeleteValue(
                        hive.ConvertToRegistryHive(),
                        RegistryView.Registry64,
                        keyPath,
                        RegistryKeyPermissionCheck.ReadWriteSubTree,
                        registryValue.Name,
                        false);
                }
                else if (registryValue.HasListOfOptionalValues)
                {
                    // For an optional-value list, LastValueInRegistry, when set, is written back
                    // in preference to the first allowed value.
                    if (registryValue.LastValueInRegistry != null)
                    {
                        HpLogger.Log.Verbose($"Writing to registry. Value name: {registryValue.Name}; last compliant data value in registry: {registryValue.LastValueInRegistry}");
                        _registryKeyHelper.SetValue(
                            hive.ConvertToRegistryHive(), 
                            RegistryView.Registry64, 
                            keyPath, 
                            RegistryKeyPermissionCheck.ReadWriteSubTree, 
                            registryValue.Name, 
                            registryValue.LastValueInRegistry,
                            registryValue.Type);
                    }
                    else
                    {
                        object defaultValue = null;
                        // Data holds an array of allowed values whose element type follows the
                        // kind, and element 0 is the default. For example, with Type DWord and
                        // Data int[] {1, 0}, 1 is written. An empty array throws here, and that
                        // exception is not caught below.
                        switch (registryValue.Type)
                        {
                            case RegistryValueKind.String:
                            case RegistryValueKind.ExpandString:
                                defaultValue = ((string[])registryValue.Data)[0];
                                break;
                            case RegistryValueKind.DWord:
                                defaultValue = ((int[])registryValue.Data)[0];
                                break;
                            case RegistryValueKind.QWord:
                                defaultValue = ((long[])registryValue.Data)[0];
                                break;
                            case RegistryValueKind.Binary:
                                defaultValue = ((byte[][])registryValue.Data)[0];
                                break;
                            case RegistryValueKind.MultiString:
                                defaultValue = ((string[][])registryValue.Data)[0];
                                break;
                        }
                        HpLogger.Log.Verbose($"Writing to registry. Value name: {registryValue.Name}; default data value: {defaultValue}");
                        _registryKeyHelper.SetValue(
                            hive.ConvertToRegistryHive(),
                            RegistryView.Registry64,
                            keyPath, 
                            RegistryKeyPermissionCheck.ReadWriteSubTree, 
                            registryValue.Name, 
                            defaultValue,
                            registryValue.Type);
                    }
                }
                else
                {
                    HpLogger.Log.Verbose($"Writing to registry. Value name: {registryValue.Name}; value data: {registryValue.Data}");
                    _registryKeyHelper.SetValue(
                        hive.ConvertToRegistryHive(),
                        RegistryView.Registry64,
                        keyPath,
                        RegistryKeyPermissionCheck.ReadWriteSubTree,
                        registryValue.Name, 
                        registryValue.Data,
                        registryValue.Type);
                }

                // Reached only if the set or delete call returned without throwing.
                bWriteSuccess = true;
            }
            catch (SecurityException)
            {
                // Permission failures are logged as a warning and return false; other exceptions
                // from the helper or from the casts above leave this method.
                HpLogger.Log.Warning("Cannot open registry key/value " + keyPath + "/" + registryValue.Name + " due to privileges. Key is read-only.",
                    LogEventID.HSR_SACM);
            }

            HpLogger.Log.TraceOut($"changed: {bWriteSuccess}");
            return bWriteSuccess;
        }

        public virtual RegistryValue ReadFromRegistry(RegistryValue registryValue, Helper.NativeMethods.RegistryRoots hive, String keyPath, bool bValueShouldExist)
        {
            HpLogger.Log.TraceIn($"Hive: '{hive}'. keyPath: '{keyPath}'.  value name: {registryValue.Name}");

            RegistryValue registryValueRead = null;

            try
            {
                // The kind is read separately from the data, so the returned value carries the
                // kind actually stored rather than the expected one.
                RegistryValueKind registryValueKind = _registryKeyHelper.GetValueKind(
                    hive.ConvertToRegistryHive(),
                    RegistryView.Registry64,
                    keyPath,
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    registryValue.Name);

                HpLogger.Log.Verbose($"Type of registry value '{registryValue.Name}' is '{registryValueKind}'");

                 object registryValueData = _registryKeyHelper.GetValue(
                    hive.ConvertToRegistryHive(),
                    RegistryView.Registry64,
                    keyPath, 
                    RegistryKeyPermissionCheck.ReadWriteSubTree, 
                    registryValue.Name);

                registryValueRead = new RegistryValue(
                     registryValue.Name,
                     registryValueKind,
                     registryValueData,
                     RegistryValue.IgnoreCaseType.IGNORE_NONE,
                     false);

                HpLogger.Log.Verbose($"Successfully read registry value '{registryValueRead.Name}'.  Data = '{registryValueRead.Data}'.  Type = '{registryValueRead.Type}'");
                
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException is treated as a missing key or value. Like the other
                // failures, it is logged only when the value should exist, so reading a value that
                // is meant to be deleted stays quiet.
                if (bValueShouldExist)
                {
                    HpLogger.Log.Warning("Missing key or value '" + keyPath + "/" + registryValue.Name + "'.",
                        LogEventID.HSR_SACM);
                }
            }
            catch (SecurityException)
            {
                if (bValueShouldExist)
                {
                    HpLogger.Log.Warning("Cannot read value '" + keyPath + "/" + registryValue.Name + "' due to privileges.",
                        LogEventID.HSR_SACM);
                }
            }
            catch (Exception exc)
            {
                if (bValueShouldExist)
                {
                    HpLogger.Log.Warning("Cannot read value '" + keyPath + "/" + registryValue.Name + "': " + exc.Message,
                        LogEventID.HSR_SACM);
                }
            }

            // Any failure leaves registryValueRead null, so a value with the same name but typed
            // AbsentRegistryValue is returned instead of an exception.
            if (registryValueRead == null)
            {
                HpLogger.Log.Verbose("RegistryValue is null, and it {0} supposed to exist. Returning an AbsentRegistryValue type.", bValueShouldExist ? "IS" : "is not");
                registryValueRead = new AbsentRegistryValue(registryValue.Name);
            }

            HpLogger.Log.TraceOut($"value.Data = '{registryValueRead.Data}'");
            return registryValueRead;
        }
    }
}
