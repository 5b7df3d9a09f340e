namespace BeldaLin.Core.Companion.PlayLinks;

/// <summary>What a start of the hub asks of the running one.</summary>
public enum InstanceCommandKind
{
    /// <summary>Bring the window forward.</summary>
    Show,
    /// <summary>Hand <see cref="InstanceCommand.Uri"/> to the <see cref="PlayLinkHandler"/>.</summary>
    PlayLink
}

public sealed record InstanceCommand(InstanceCommandKind Kind, string? Uri = null);

/// <summary>
/// The command line of a start, passed to the running hub as one message: the arguments joined by
/// <see cref="Separator"/>. <c>--play &lt;link&gt;</c> (as <see cref="ProtocolRegistration"/>
/// registers it) is a play link; anything else just shows the hub.
/// </summary>
public static class InstanceMessageParser
{
    public const char Separator = '\n';

    public static string Compose(IEnumerable<string> args) => string.Join(Separator, args);

    public static InstanceCommand Parse(string? message)
    {
        var args = (message ?? string.Empty).Split(Separator);
        var play = Array.FindIndex(args, a => string.Equals(a.Trim(), "--play", StringComparison.OrdinalIgnoreCase));
        if (play >= 0 && play + 1 < args.Length && !string.IsNullOrWhiteSpace(args[play + 1]))
            return new InstanceCommand(InstanceCommandKind.PlayLink, args[play + 1].Trim());
        return new InstanceCommand(InstanceCommandKind.Show);
    }
}
