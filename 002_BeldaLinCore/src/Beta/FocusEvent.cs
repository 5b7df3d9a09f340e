namespace BeldaLin.Core.Beta;

/// <summary>One thing the Focus Lock did, for the page's event list.</summary>
public sealed record FocusEvent(DateTime TimeUtc, string ProcessName, string Action, string Detail);
