// Stand-in for Windows' reg.exe: add, query and delete over Microsoft.Win32.Registry (under Mono, Mono's file
// registry; HKLM lives under $MONO_REGISTRY_PATH when it is set). Usage:
//   reg add <key> [/v <name> /d <data> [/t REG_SZ|REG_DWORD]] [/f]
//   reg query <key> [/v <name>] [/s]
//   reg delete <key> [/v <name>] /f
// Keys start with HKLM/HKEY_LOCAL_MACHINE or HKCU/HKEY_CURRENT_USER. Exit code 0 on success, 1 on failure.
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Reg
{
    /// <summary>
    /// The reg command.
    /// </summary>
    internal static class Program
    {
        private const string Done = "The operation completed successfully.";

        private static int Main(string[] args)
        {
            string? Option(string name)
            {
                var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            }

            bool Flag(string name) => args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

            var separator = args.Length >= 2 ? args[1].IndexOf('\\') : -1;
            // Only HKLM and HKCU (short or long form) are recognized. Other roots that reg.exe
            // accepts, such as HKCR or HKU, give an invalid key name here.
            var root = (separator < 0 ? (args.Length >= 2 ? args[1] : "") : args[1].Substring(0, separator)).ToUpperInvariant() switch
            {
                "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
                "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
                _ => null
            };
            if (root == null)
            {
                return Fail("ERROR: Invalid key name.\nType \"REG /?\" for usage.");
            }
            var path = separator < 0 ? "" : args[1].Substring(separator + 1).TrimEnd('\\');
            var name = Option("/v");

            try
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "add":
                        using (var key = root.CreateSubKey(path))
                        {
                            // An existing value is overwritten without asking, with or without /f,
                            // where reg.exe prompts for confirmation when /f is absent.
                            if (name != null)
                            {
                                var data = Option("/d") ?? "";
                                // Only REG_SZ and REG_DWORD can be written. reg.exe also accepts
                                // types such as REG_EXPAND_SZ, REG_MULTI_SZ, REG_BINARY and
                                // REG_QWORD.
                                var type = (Option("/t") ?? "REG_SZ").ToUpperInvariant();
                                if (type == "REG_DWORD")
                                {
                                    key.SetValue(name, data.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                                        ? (int)uint.Parse(data.Substring(2), NumberStyles.HexNumber)
                                        : (int)uint.Parse(data), RegistryValueKind.DWord);
                                }
                                else if (type == "REG_SZ")
                                {
                                    key.SetValue(name, data, RegistryValueKind.String);
                                }
                                else
                                {
                                    return Fail($"ERROR: Invalid type {type} (REG_SZ or REG_DWORD).");
                                }
                            }
                        }
                        Console.WriteLine(Done);
                        return 0;

                    case "query":
                        using (var key = root.OpenSubKey(path))
                        {
                            if (key == null || (name != null && key.GetValue(name) == null))
                            {
                                return NotFound();
                            }
                            Console.WriteLine();
                            Console.WriteLine(key.Name);
                            if (name != null)
                            {
                                PrintValue(key, name);
                                Console.WriteLine();
                            }
                            else
                            {
                                PrintKey(key, Flag("/s"));
                            }
                        }
                        return 0;

                    case "delete":
                        // /f is not looked at, so the key or value is deleted without the
                        // confirmation prompt that reg.exe shows when /f is absent.
                        if (name == null)
                        {
                            if (root.OpenSubKey(path) == null)
                            {
                                return NotFound();
                            }
                            root.DeleteSubKeyTree(path);
                        }
                        else
                        {
                            using (var key = root.OpenSubKey(path, true))
                            {
                                if (key == null || key.GetValue(name) == null)
                                {
                                    return NotFound();
                                }
                                key.DeleteValue(name);
                            }
                        }
                        Console.WriteLine(Done);
                        return 0;

                    default:
                        return Fail("ERROR: Invalid syntax.\nType \"REG /?\" for usage.");
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                return Fail("ERROR: " + e.Message);
            }
        }

        /// <summary>Prints the values of <paramref name="key"/>, then its subkeys (names only, or in full when recursive).</summary>
        private static void PrintKey(RegistryKey key, bool recursive)
        {
            foreach (var valueName in key.GetValueNames())
            {
                PrintValue(key, valueName);
            }
            Console.WriteLine();
            foreach (var subName in key.GetSubKeyNames())
            {
                using (var sub = key.OpenSubKey(subName))
                {
                    Console.WriteLine(sub!.Name);
                    if (recursive)
                    {
                        PrintKey(sub, true);
                    }
                }
            }
        }

        private static void PrintValue(RegistryKey key, string name)
        {
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var kind = key.GetValueKind(name);
            var text = kind switch
            {
                RegistryValueKind.DWord => "0x" + ((uint)(int)value!).ToString("x"),
                RegistryValueKind.QWord => "0x" + ((ulong)(long)value!).ToString("x"),
                RegistryValueKind.Binary => string.Concat(((byte[])value!).Select(b => b.ToString("X2"))),
                RegistryValueKind.MultiString => string.Join("\\0", (string[])value!),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)
            };
            var type = kind switch
            {
                RegistryValueKind.DWord => "REG_DWORD",
                RegistryValueKind.QWord => "REG_QWORD",
                RegistryValueKind.Binary => "REG_BINARY",
                RegistryValueKind.MultiString => "REG_MULTI_SZ",
                RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                _ => "REG_SZ"
            };
            Console.WriteLine($"    {name}    {type}    {text}");
        }

        private static int NotFound() => Fail("ERROR: The system was unable to find the specified registry key or value.");

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
