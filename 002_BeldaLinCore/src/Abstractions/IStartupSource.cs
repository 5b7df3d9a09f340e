namespace BeldaLin.Core.Abstractions;

/// <summary>
/// What starts with Windows, and the StartupApproved values that switch each item on or off.
/// </summary>
public interface IStartupSource
{
    IReadOnlyList<RawStartupItem> GetStartupItems();
    /// <summary>Null when the value is absent.</summary>
    byte[]? GetStartupApprovedBytes(string hive, string key, string valueName);
    void SetStartupApprovedBytes(string hive, string key, string valueName, byte[] value);
    void DeleteStartupApprovedValue(string hive, string key, string valueName);
    /// <summary>The file's size in bytes, or null when it can't be read.</summary>
    long? GetFileSize(string path);
}

/// <summary>Where a startup item is registered.</summary>
public enum StartupSourceKind
{
    HkcuRun,
    HkcuRunOnce,
    HklmRun,
    HklmRunOnce,
    HklmRun32,
    HklmRunOnce32,
    UserStartupFolder,
    CommonStartupFolder,
    ScheduledTaskLogon,
}
