namespace BeldaLin.Core.Beta;

/// <summary>One resource that was clearly stressed, in the sort of plain words the User
/// Experience wants — never raw counter values (the raw numbers live on the graph).</summary>
public sealed record ForensicCause(ForensicCauseKind Kind, string Text);
