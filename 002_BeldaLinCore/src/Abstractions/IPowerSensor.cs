namespace BeldaLin.Core.Abstractions;

/// <summary>
/// Power draw in watts; null when the sensor isn't there.
/// </summary>
public interface IPowerSensor
{
    double? ReadCpuPackageWatts();
    double? ReadGpuWatts();
}
