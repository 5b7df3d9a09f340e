namespace BeldaLin.Core.Companion.PatchNotes;

/// <summary>How a patch-notes lookup ended.</summary>
public enum PatchNotesStatus
{
    Found,
    NoneFound,
    /// <summary>Only Steam games are looked up; the others get their launcher's news page.</summary>
    NotSteam,
    Offline
}
