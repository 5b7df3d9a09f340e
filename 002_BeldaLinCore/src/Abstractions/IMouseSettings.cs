namespace BeldaLin.Core.Abstractions;

/// <summary>
/// The mouse speed and acceleration thresholds.
/// </summary>
public interface IMouseSettings
{
    /// <summary>Null when Windows won't tell.</summary>
    MouseState? Read();
    /// <summary>False when Windows refuses the change.</summary>
    bool Write(MouseState state);
}
