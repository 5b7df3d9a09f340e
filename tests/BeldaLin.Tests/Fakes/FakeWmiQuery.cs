/*
 * Tests add rows per class with Add. QueryAsync records the scope and returns the rows stored
 * under the word after FROM, or an empty list. GetDevicePropertiesAsync always answers with no
 * properties.
 */
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Tests.Fakes;

/// <summary>
/// WMI rows by class name: a query gets the rows of the class it names after FROM. The scopes
/// asked are kept.
/// </summary>
public sealed class FakeWmiQuery : IWmiQuery
{
    public Dictionary<string, List<Dictionary<string, object?>>> Rows { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Scopes { get; } = new();

    /// <summary>
    /// Appends one row, creating the class's list on first use; property names in the row ignore
    /// case.
    /// </summary>
    public void Add(string wmiClass, params (string Name, object? Value)[] properties) =>
        (Rows.TryGetValue(wmiClass, out var list) ? list : Rows[wmiClass] = new()).Add(
            properties.ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase));

    public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(
        string scope, string query, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        Scopes.Add(scope);
        // "SELECT Name FROM Win32_Foo WHERE X=1" gives "Win32_Foo". With no FROM, or nothing after
        // it, the name is empty.
        var from = query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SkipWhile(w => !w.Equals("FROM", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault() ?? "";
        IReadOnlyList<IReadOnlyDictionary<string, object?>> rows =
            Rows.TryGetValue(from, out var list) ? list : new List<Dictionary<string, object?>>();
        return Task.FromResult(rows);
    }

    public Task<IReadOnlyDictionary<string, string>> GetDevicePropertiesAsync(
        string deviceId, IReadOnlyList<string> propertyKeys, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
}
