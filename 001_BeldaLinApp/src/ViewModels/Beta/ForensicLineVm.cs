namespace BeldaLin.App.ViewModels.Beta
{
    // The read-only forensic audit panel's row model — pure presentation, no I/O.

    /// <summary>One forensic-audit row (timestamp / kind / text) — mirrors the Core <c>ForensicEntry</c> it was built from.
    /// A sealed record so equality is by value.</summary>
    public sealed record ForensicLineVm(string Time, string Kind, string Text);
}
