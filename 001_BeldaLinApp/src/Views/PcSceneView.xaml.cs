using System.Windows;
using System.Windows.Controls;
using BeldaLin.App.ViewModels;

namespace BeldaLin.App.Views;

/// <summary>
/// Values start at 1 and not 0, so a default RoomStage matches none of these stages.
/// Monitor (the screen is on) and Editor (its terminal and tiles run) are the thresholds the
/// room's ambient loops compare against.
/// </summary>
public enum RoomStage { Off = 1, PcOn = 2, Warm = 3, Rgb = 4, Monitor = PcOn, Editor = Warm }
