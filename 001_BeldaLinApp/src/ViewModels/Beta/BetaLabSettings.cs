namespace BeldaLin.App.ViewModels.Beta
{
    /// <summary>
    /// The Beta Lab's persisted state — one JSON blob (the same pattern as <c>CompanionSettingsStore</c> /
    /// <c>WatchdogConfig</c>). Every master switch defaults OFF per the mandate; <see cref="OpacityPercent"/> defaults
    /// 100 and <see cref="AutoRestoreOnAltTab"/> defaults on.
    /// </summary>
    public sealed class BetaLabSettings
    {
        /// <summary>
        /// Property names are the JSON keys; renaming one drops that saved value back to its
        /// default.
        /// </summary>
        public bool Telemetry { get; set; }
        public bool FocusLock { get; set; }
        public bool Blackout { get; set; }
        /// <summary>
        /// Percent scale, where 100 means fully opaque; no range is enforced here.
        /// </summary>
        public int OpacityPercent { get; set; } = 100;
        public bool AutoRestoreOnAltTab { get; set; } = true;
        public bool Lobby { get; set; }
    }
}
