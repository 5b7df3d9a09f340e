namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Registry access by hive name ("HKLM", "HKCU"). Reads give null and writes give false or
/// nothing on failure.
/// </summary>
public interface IRegistry
{
    /// <summary>A null <paramref name="valueName"/> reads the key's default value.</summary>
    string? GetString(string hive, string key, string? valueName = null);
    bool SetString(string hive, string key, string valueName, string value);
    int? GetDword(string hive, string key, string? valueName = null);
    void SetDword(string hive, string key, string valueName, int value);
    byte[]? GetBinary(string hive, string key, string valueName);
    void SetBinary(string hive, string key, string valueName, byte[] value);
    void DeleteValue(string hive, string key, string valueName);
    string[] GetSubKeyNames(string hive, string key);
    string[] GetValueNames(string hive, string key);
    bool DeleteSubKeyTree(string hive, string key);
}
