/*
 * Models the registry as a flat map from "HIVE\key" to that key's values, with case ignored at
 * both levels. Writes go through Open, which creates a key on first use. Reads go through Get,
 * which creates nothing and returns null for a missing key or value. Subkeys have no entries of
 * their own: GetSubKeyNames and DeleteSubKeyTree find them by path prefix.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>Registry values in memory, keyed "HIVE\key" (case-insensitive) then value name ("" is the default value).</summary>
public sealed class FakeRegistry : IRegistry
{
    public Dictionary<string, Dictionary<string, object>> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the key is trimmed of backslashes at both ends: ("HKLM", @"\Software\X\") gives
    /// @"HKLM\Software\X".
    /// </summary>
    private static string K(string hive, string key) => hive + "\\" + key.Trim('\\');

    private Dictionary<string, object> Open(string hive, string key)
    {
        if (!Keys.TryGetValue(K(hive, key), out var values))
            Keys[K(hive, key)] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        return values;
    }

    private object? Get(string hive, string key, string? name) =>
        Keys.TryGetValue(K(hive, key), out var v) && v.TryGetValue(name ?? "", out var o) ? o : null;

    public void Set(string hive, string key, string name, object value) => Open(hive, key)[name] = value;
    public string? GetString(string hive, string key, string? valueName = null) => Get(hive, key, valueName) as string;
    public bool SetString(string hive, string key, string valueName, string value) { Set(hive, key, valueName, value); return true; }
    public int? GetDword(string hive, string key, string? valueName = null) => Get(hive, key, valueName) as int?;
    public void SetDword(string hive, string key, string valueName, int value) => Set(hive, key, valueName, value);
    public byte[]? GetBinary(string hive, string key, string valueName) => Get(hive, key, valueName) as byte[];
    public void SetBinary(string hive, string key, string valueName, byte[] value) => Set(hive, key, valueName, value);
    public void DeleteValue(string hive, string key, string valueName)
    {
        if (Keys.TryGetValue(K(hive, key), out var v)) v.Remove(valueName);
    }
    /// <summary>
    /// With stored keys @"HKLM\A\B\C" and @"HKLM\A\D", asking for ("HKLM", "A") takes the first
    /// segment after the prefix and gives B and D.
    /// </summary>
    public string[] GetSubKeyNames(string hive, string key)
    {
        var prefix = K(hive, key) + "\\";
        return Keys.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public string[] GetValueNames(string hive, string key) =>
        Keys.TryGetValue(K(hive, key), out var v) ? v.Keys.ToArray() : Array.Empty<string>();
    /// <summary>
    /// The appended backslash keeps @"HKLM\A" from matching @"HKLM\AB". ToList copies the matches
    /// before Remove changes the dictionary. The result is true when at least one key was removed.
    /// </summary>
    public bool DeleteSubKeyTree(string hive, string key)
    {
        var k = K(hive, key);
        return Keys.Keys.Where(x => x.Equals(k, StringComparison.OrdinalIgnoreCase)
                                    || x.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase))
            .ToList().Count(x => Keys.Remove(x)) > 0;
    }
}
