/*
 * Maps the IRegistry calls onto the Windows registry, resolving a hive name to a base key through
 * OpenBaseKey and then opening or creating the sub-key the caller names. Because each body catches
 * every exception, readers return null or an empty array, and writers return false or do nothing,
 * when the hive is unsupported, the key is missing or access fails. DeleteSubKeyTree is the only
 * method whose argument check throws out to the caller.
 */
using System;
using BeldaLin.Core.Abstractions;
using Microsoft.Win32;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// Production <see cref="IRegistry"/> backed by the real Windows registry.
    /// </summary>
    public class RealRegistry : IRegistry
    {
        /// <summary>
        /// Only "HKLM" and "HKCU" are accepted, in any letter case; anything else throws, and the
        /// callers below catch that and return their usual failure result.
        /// </summary>
        private static RegistryKey OpenBaseKey(string hive)
        {
            if (hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)) return Registry.LocalMachine;
            if (hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase)) return Registry.CurrentUser;
            throw new ArgumentException("Unsupported registry hive: " + hive, nameof(hive));
        }

        public string GetString(string hive, string key, string valueName = null)
        {
            try
            {
                // A null valueName reads the key's default value, a missing key or value yields
                // null, and a non-string value comes back through ToString.
                using var k = OpenBaseKey(hive)?.OpenSubKey(key);
                return k?.GetValue(valueName)?.ToString();
            }
            catch { return null; }
        }

        public bool SetString(string hive, string key, string valueName, string value)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                // CreateSubKey creates any missing keys along the path, so writing to a new key
                // succeeds instead of returning false.
                using var k = baseKey?.CreateSubKey(key, writable: true);
                if (k is null) return false;
                k.SetValue(valueName, value, RegistryValueKind.String);
                return true;
            }
            catch { return false; }
        }

        public int? GetDword(string hive, string key, string valueName = null)
        {
            try
            {
                using var k = OpenBaseKey(hive)?.OpenSubKey(key);
                var val = k?.GetValue(valueName);
                // DWORD values arrive as int, and a QWORD arrives as long and is cast to int; any
                // other kind, or a missing value, gives null. For example, a string value "5"
                // gives null, not 5.
                return val is int i ? i : (val is long l ? (int?)l : null);
            }
            catch { return null; }
        }

        public void SetDword(string hive, string key, string valueName, int value)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                using var k = baseKey?.CreateSubKey(key, writable: true);
                k?.SetValue(valueName, value, RegistryValueKind.DWord);
            }
            catch { /* best-effort */ }
        }

        public byte[] GetBinary(string hive, string key, string valueName)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                using var k = baseKey?.OpenSubKey(key);
                // A value of any kind other than binary fails the as-cast and gives null.
                return k?.GetValue(valueName) as byte[];
            }
            catch { return null; }
        }

        public void SetBinary(string hive, string key, string valueName, byte[] value)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                using var k = baseKey?.CreateSubKey(key, writable: true);
                k?.SetValue(valueName, value, RegistryValueKind.Binary);
            }
            catch { /* best-effort */ }
        }

        public void DeleteValue(string hive, string key, string valueName)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                using var k = baseKey?.OpenSubKey(key, writable: true);
                // A missing key leaves k null, and a missing value is ignored, so deleting absent
                // data silently does nothing.
                k?.DeleteValue(valueName, throwOnMissingValue: false);
            }
            catch { /* best-effort */ }
        }

        public string[] GetSubKeyNames(string hive, string key)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                using var k = baseKey?.OpenSubKey(key);
                // A missing key gives an empty array, the same as a failed read.
                return k?.GetSubKeyNames() ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        public string[] GetValueNames(string hive, string key)
        {
            try
            {
                using var baseKey = OpenBaseKey(hive);
                using var k = baseKey?.OpenSubKey(key);
                return k?.GetValueNames() ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Only HKCU\Software\Classes\aldabexnews may be deleted; any other hive or key throws
        /// before the try, so the caller sees the exception.
        /// </summary>
        public bool DeleteSubKeyTree(string hive, string key)
        {
            // Leading and trailing backslashes are trimmed before the comparison, so
            // "\Software\Classes\aldabexnews\" passes, while a null key fails the match and
            // throws.
            if (!hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(key?.Trim('\\'), @"Software\Classes\aldabexnews", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Refusing to delete a registry key that is not ours.", nameof(key));
            try
            {
                // The fixed path is deleted rather than the caller's string, and a key that is
                // already absent still returns true.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\aldabexnews", throwOnMissingSubKey: false);
                return true;
            }
            catch { return false; }
        }
    }
}
