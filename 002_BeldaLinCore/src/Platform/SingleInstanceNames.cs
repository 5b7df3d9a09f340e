namespace BeldaLin.Core.Platform;

/// <summary>
/// Pure construction of the single-instance mutex name.
/// <para>
/// The user's SID goes into the name, which means two users on the same machine
/// get two independent mutexes instead of fighting over one.
/// </para>
/// </summary>
public static class SingleInstanceNames
{
    /// <summary>Mutex name for one user's logon session.</summary>
    public static string PerUser(string sid)
        => @"Local\BeldaLin_SingleInstance_" + (string.IsNullOrEmpty(sid) ? "user" : sid);
}
