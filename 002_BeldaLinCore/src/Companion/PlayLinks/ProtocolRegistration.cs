/*
 * Manages a per-user URL protocol handler in the registry whose open command starts the app's exe
 * with --play and the link. Enable remembers the command that held the handler before, unless it
 * was a copy of the hub exe, saves it in the settings store, then writes three registry values; on
 * a failed write it turns the enabled flag back off. Disable puts the remembered command back if
 * it still names a runnable exe, otherwise deletes the whole key tree, then clears both stored
 * fields.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Companion.PlayLinks;

public class ProtocolRegistrationResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
}

public class ProtocolRegistration
{
    public const string Hive = "HKCU";
    public const string RootKey = @"Software\Classes\aldabexnews";
    public const string CommandKey = @"Software\Classes\aldabexnews\shell\open\command";

    private readonly IRegistry _registry;
    private readonly CompanionSettingsStore _store;
    private readonly Func<string> _exePath;
    private readonly Func<string, bool> _fileExists;

    public ProtocolRegistration(IRegistry registry, CompanionSettingsStore store, Func<string> exePath, Func<string, bool>? fileExists = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _exePath = exePath ?? throw new ArgumentNullException(nameof(exePath));
        _fileExists = fileExists ?? File.Exists;
    }

    /// <summary>
    /// Example: exe C:\A\B.exe gives "C:\A\B.exe" --play "%1", where %1 is the link Windows passes
    /// in.
    /// </summary>
    public static string CommandFor(string exe) => "\"" + exe + "\" --play \"%1\"";

    /// <summary>
    /// A quoted command yields the text inside the first pair of quotes; empty quotes or a missing
    /// closing quote give null. An unquoted command is cut at its first space, so an unquoted
    /// C:\Program Files\x.exe gives C:\Program.
    /// </summary>
    public static string? ExeFromCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var s = command.Trim();
        if (s[0] == '"')
        {
            var end = s.IndexOf('"', 1);
            return end > 1 ? s[1..end] : null;
        }
        int space = s.IndexOf(' ');
        return space > 0 ? s[..space] : s;
    }

    public bool IsRegisteredToThisExe()
    {
        var current = _registry.GetString(Hive, CommandKey);
        return current is not null && string.Equals(current.Trim(), CommandFor(_exePath()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on the file name alone, so a hub exe in any folder counts.
    /// </summary>
    private static bool IsHubExe(string? exe) =>
        !string.IsNullOrEmpty(exe) && string.Equals(Path.GetFileName(exe), "BeldaLin.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>True only if <paramref name="previous" /> is shaped like a normal command this machine could actually run — i.e. a real, absolute, existing exe and not (itself) us. Any odd value just falls back to the cleanup path.</summary>
    public bool IsSafeToRestore(string? previous)
    {
        var exe = ExeFromCommand(previous);
        if (string.IsNullOrEmpty(exe) || exe.IndexOfAny(['\r', '\n', '\0']) >= 0) return false;
        // Paths starting with \\ are refused; any exception from the path checks or the file
        // lookup counts as not restorable.
        try { return Path.IsPathFullyQualified(exe) && !exe.StartsWith(@"\\", StringComparison.Ordinal) && !IsHubExe(exe) && _fileExists(exe); }
        catch { return false; }
    }

    public ProtocolRegistrationResult Enable()
    {
        var exe = _exePath();
        // A quote or line break in the path would break the quoted command written below.
        if (string.IsNullOrWhiteSpace(exe) || exe.IndexOfAny(['"', '\r', '\n', '\0']) >= 0)
            return new ProtocolRegistrationResult { Message = "Couldn't work out where the app is." };
        var command = CommandFor(exe);
        var settings = _store.Load();
        var current = _registry.GetString(Hive, CommandKey);

        if (current is not null && string.Equals(current.Trim(), command, StringComparison.OrdinalIgnoreCase))
        {
            if (!settings.ProtocolEnabled) { settings.ProtocolEnabled = true; _store.Save(settings); }
            return new ProtocolRegistrationResult { Ok = true, Message = "Play links already go to this app." };
        }

        // If another hub copy holds the handler and a previous command is already stored, it is
        // kept. Otherwise the current command is stored, or null when it is blank or belongs to a
        // hub exe.
        if (!IsHubExe(ExeFromCommand(current)) || settings.ProtocolPreviousCommand is null)
            settings.ProtocolPreviousCommand = string.IsNullOrWhiteSpace(current) || IsHubExe(ExeFromCommand(current)) ? null : current;

        settings.ProtocolEnabled = true;
        _store.Save(settings);

        // A single & rather than && makes all three writes run even after one fails.
        var ok = _registry.SetString(Hive, RootKey, string.Empty, "URL:AldaBexNews")
            & _registry.SetString(Hive, RootKey, "URL Protocol", string.Empty)
            & _registry.SetString(Hive, CommandKey, string.Empty, command);
        if (!ok)
        {
            // Only the enabled flag is reset here; the stored previous command stays.
            settings.ProtocolEnabled = false;
            _store.Save(settings);
            return new ProtocolRegistrationResult { Message = "Windows wouldn't let the app register play links." };
        }
        return new ProtocolRegistrationResult { Ok = true, Message = "Play links from the website now open in this app." };
    }

    public ProtocolRegistrationResult Disable()
    {
        var settings = _store.Load();
        var current = _registry.GetString(Hive, CommandKey);
        var currentExe = ExeFromCommand(current);
        string message;
        // A handler owned by some other app is left untouched.
        if (current is not null && (IsRegisteredToThisExe() || IsHubExe(currentExe)))
        {
            var previous = settings.ProtocolPreviousCommand;
            bool ok;
            if (IsSafeToRestore(previous))
            { ok = _registry.SetString(Hive, CommandKey, string.Empty, previous!); message = "Play links go back to the app that had them before."; }
            else
            { ok = _registry.DeleteSubKeyTree(Hive, RootKey); message = "Play links from the website are off."; }
            // Returns before saving, so the stored settings keep their values.
            if (!ok) return new ProtocolRegistrationResult { Message = "Windows wouldn't let the app change play links." };
        }
        else
        {
            message = "Play links from the website are off.";
        }

        settings.ProtocolEnabled = false;
        settings.ProtocolPreviousCommand = null;
        _store.Save(settings);
        return new ProtocolRegistrationResult { Ok = true, Message = message };
    }
}
