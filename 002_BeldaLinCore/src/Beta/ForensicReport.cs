namespace BeldaLin.Core.Beta;

/// <summary>
/// What the Freeze Forensic translator concluded for one hitch. The User Experience is in
/// <see cref="Summary"/>; the named causes exist so the reporter can check "no clear cause
/// found" — a reassuring verdict we must never forget to give.
/// </summary>
public sealed record ForensicReport(
    DateTime LocalTime,
    IReadOnlyList<ForensicCause> Causes,
    string Summary,
    double? HitchFrameMs);
