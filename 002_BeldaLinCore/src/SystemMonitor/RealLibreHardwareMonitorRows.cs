using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;

namespace BeldaLin.Core.SystemMonitor;

/// <summary>
/// Reads LibreHardwareMonitorLib's WMI sensor provider under
/// <c>root\LibreHardwareMonitor</c>, which publishes
/// SensorType / Identifier / Name / Value under that namespace. We only query the four
/// columns we need, and only temperature and fan rows, so it's cheap each tick.
///
/// Fails closed on every exception — no namespace, no WMI service, missing rights — and
/// then skips further attempts for <see cref="RetryAfter"/>. Never throws.
/// </summary>
public sealed class RealLibreHardwareMonitorRows : ILibreHardwareMonitorRows
{
    public const string Scope = @"root\LibreHardwareMonitor";
    public const string Query =
        "SELECT Identifier, Name, SensorType, Value FROM Sensor " +
        "WHERE SensorType = 'Temperature' OR SensorType = 'Fan'";

    /// <summary>
    /// Back-off window after a failed read; this reader returns null until it elapses. Keeps us
    /// from hammering a missing namespace on machines without LHM.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private DateTime _nextTry = DateTime.MinValue;

    public IReadOnlyList<IReadOnlyDictionary<string, object>>? ReadSensors()
    {
        // Inside the back-off window this returns null without touching WMI at all.
        if (DateTime.UtcNow < _nextTry) return null;
        try
        {
            // A new scope and connection on every call, each capped at 2 s, so a hung provider
            // costs at most about 4 s per tick.
            var scope = new ManagementScope(Scope, new ConnectionOptions { Timeout = TimeSpan.FromSeconds(2) });
            scope.Connect();
            var q = new ObjectQuery(Query);
            // ReturnImmediately = false makes the enumeration fully materialize under the timeout
            // rather than stream lazily.
            var opts = new EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(2) };
            using var s = new ManagementObjectSearcher(scope, q, opts);
            var list = new List<IReadOnlyDictionary<string, object>>();
            using var col = s.Get();
            foreach (ManagementBaseObject o in col)
            {
                // Each WMI object is disposed once it has been copied into a plain dictionary, so
                // no COM object escapes this method.
                using (o)
                {
                    // Case-insensitive keys, so the parser's "SensorType" lookup works whatever
                    // casing WMI uses.
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData p in o.Properties) row[p.Name] = p.Value!;
                    list.Add(row);
                }
            }
            return list;
        }
        catch
        {
            // Any failure pushes the next attempt 30 s out; a success never resets _nextTry
            // because it only moves forward.
            _nextTry = DateTime.UtcNow + RetryAfter;
            return null;
        }
    }
}
