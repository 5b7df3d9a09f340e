namespace BeldaLin.Core.Beta;

/// <summary>What enforcing one Master item did.</summary>
public enum MasterEnforceOutcome { Fixed, AlreadyLocked, Skipped, Failed }
