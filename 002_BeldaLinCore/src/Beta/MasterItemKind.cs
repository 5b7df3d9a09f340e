namespace BeldaLin.Core.Beta;

/// <summary>The four items a Master profile captures, checks and enforces.</summary>
public enum MasterItemKind { Mouse, Display, Audio, PowerPlan }
