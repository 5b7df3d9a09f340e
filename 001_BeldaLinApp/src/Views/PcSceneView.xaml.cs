using System.Windows;
using System.Windows.Controls;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

/// <summary>
/// Values start at 1 and not 0, so a default RoomStage matches none of these stages.
/// </summary>
public enum RoomStage { Off = 1, PcOn = 2, Warm = 3, Rgb = 4 }
