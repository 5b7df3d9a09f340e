namespace BeldaLin.App.ViewModels;

/// <summary>Where a tutorial stop points the spotlight. Center = the classic screen-center scene.</summary>
public enum TutorialTarget
{
    /// <summary>
    /// Center is the first member, value 0, so it is also the default value.
    /// </summary>
    Center, Sign, Note, Headphones, Case, Monitor,
    /// <summary>The sidebar card + nav rail.</summary>
    Sidebar,
    /// <summary>The ACTIONS toolbar cluster.</summary>
    Actions,
    /// <summary>The SCAN overlay cluster button.</summary>
    ScanButton,
    /// <summary>The head BACK chevron.</summary>
    BackButton,
    /// <summary>The sidebar Settings nav button.</summary>
    SettingsNav,
}
