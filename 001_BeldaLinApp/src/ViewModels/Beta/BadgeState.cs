/*
 * Three badge states; Unknown is first, so it is the default value.
 */
namespace BeldaLin.App.ViewModels.Beta;

public enum BadgeState { Unknown, Locked, Drift }
