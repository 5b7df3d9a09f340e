using System;
using System.Collections.Generic;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Threading;
using System.Threading.Tasks;
using BeldaLin.Core.Abstractions;

namespace BeldaLin.Core.Platform;

/// <summary>
/// Real <see cref="IWmiQuery"/> backed by <c>System.Management</c> (WMI/CIM).
/// <para>
/// Every query is bounded by <see cref="CallTimeout"/>. WMI providers can block for
/// seconds on a wedged driver; we must never let that stall startup or the UI, so an
/// expired query is cancelled.
/// </para>
/// </summary>
public class RealWmiQuery : IWmiQuery
{
    /// <summary>
    /// Per-call budget: never let WMI block the app.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// True when <paramref name="scope"/> is one of the allowed WMI scopes.
    /// Comparison is case-insensitive and tolerates a leading backslash, because a
    /// catalog entry may legitimately omit either.
    /// </summary>
    public static bool IsAllowedScope(string scope)
    {
        // A null, empty or blank scope is rejected before any normalising, so the checks below
        // never run on nothing.
        if (string.IsNullOrWhiteSpace(scope)) return false;
        // Forward slashes become backslashes and leading ones are dropped, so "/root/cimv2",
        // "\\root\cimv2" and "ROOT\CIMV2" all match.
        string normalized = scope.Trim().Replace('/', '\\').TrimStart('\\');
        return string.Equals(normalized, @"root\cimv2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, @"root\wmi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, @"root\Microsoft\Windows\Storage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes a value safe to embed inside a quoted WMI object path. Backslash,
    /// single quote and double quote are the characters that can break out of
    /// the literal.
    /// </summary>
    public static string EscapePathValue(string value)
        => value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");

    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(
        string scope,
        string query,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // The check runs on the caller's raw string; the connection below uses the same normalised
        // form that the check accepted, so slashes or leading separators cannot name a server.
        if (!IsAllowedScope(scope))
        {
            // An unknown scope is rejected rather than widened, so no item can
            // reach an arbitrary namespace.
            return new List<IReadOnlyDictionary<string, object?>>();
        }

        // A caller-supplied timeout replaces the ten-second default both for cancelling the task
        // and for the WMI enumeration itself.
        TimeSpan effectiveTimeout = timeout ?? CallTimeout;
        // Linking keeps the caller's token live while adding the timeout; either one cancels the
        // work.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(effectiveTimeout);
        // Passing the token to Task.Run only stops a task that has not started yet; once running,
        // cancellation is seen only at the per-row check inside the loop.
        return await Task.Run<IReadOnlyList<IReadOnlyDictionary<string, object?>>>(() =>
        {
            var results = new List<IReadOnlyDictionary<string, object?>>();

            var mgmtScope = new ManagementScope(scope.Trim().Replace('/', '\\').TrimStart('\\'));
            mgmtScope.Connect();

            // ReturnImmediately makes results stream as they arrive, so a slow provider is noticed
            // row by row rather than after the whole set.
            var options = new EnumerationOptions { ReturnImmediately = true, Timeout = effectiveTimeout };
            using (var searcher = new ManagementObjectSearcher(mgmtScope, new ObjectQuery(query), options))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementBaseObject obj in collection)
                {
                    // Each row object is disposed as soon as its properties are copied, so no COM
                    // wrapper outlives the loop.
                    using (obj)
                    {
                        // Checked per row: a cancelled or expired query throws
                        // OperationCanceledException to the caller instead of returning a partial
                        // list.
                        cts.Token.ThrowIfCancellationRequested();
                        // Keys compare case-insensitively, so callers can read "Name" or "name"
                        // from the same row.
                        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData prop in obj.Properties)
                            row[prop.Name] = prop.Value;
                        results.Add(row);
                    }
                }
            }

            return results;
        }, cts.Token).ConfigureAwait(false);
    }

    public Task<IReadOnlyDictionary<string, string>> GetDevicePropertiesAsync(
        string deviceId,
        IReadOnlyList<string> propertyKeys,
        CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyDictionary<string, string>>(() =>
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A blank device id or an empty key list returns an empty map without touching WMI.
            if (string.IsNullOrWhiteSpace(deviceId) || propertyKeys == null || propertyKeys.Count == 0)
                return result;

            try
            {
                // Win32_PnPEntity.GetDeviceProperties reads DEVPKEY values the way
                // Device Manager does. The device id is embedded as a WMI object
                // path, so it is escaped against the WMI rules first.
                string path = "Win32_PnPEntity.DeviceID='" + EscapePathValue(deviceId) + "'";
                using var entity = new ManagementObject(new ManagementScope(@"root\cimv2"), new ManagementPath(path), null);
                using ManagementBaseObject inParams = entity.GetMethodParameters("GetDeviceProperties");
                inParams["devicePropertyKeys"] = System.Linq.Enumerable.ToArray(propertyKeys);

                using ManagementBaseObject outParams = entity.InvokeMethod(
                    "GetDeviceProperties",
                    inParams,
                    new InvokeMethodOptions { Timeout = CallTimeout });

                // Any missing or differently typed output yields an empty map rather than an
                // error.
                if (outParams?["deviceProperties"] is not ManagementBaseObject[] properties)
                    return result;

                foreach (ManagementBaseObject prop in properties)
                {
                    using (prop)
                    {
                        // Cancellation here throws OperationCanceledException, which the catch
                        // below does not swallow.
                        cancellationToken.ThrowIfCancellationRequested();
                        object? keyName = null;
                        object? value = null;
                        // Each field is read on its own, so one unreadable property drops only
                        // that entry, not the whole result.
                        try { keyName = prop["KeyName"]; } catch (ManagementException) { }
                        try { value = prop["Data"]; } catch (ManagementException) { }
                        if (keyName != null && value != null)
                            result[keyName.ToString() ?? string.Empty] = value.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                           or UnauthorizedAccessException or ArgumentException)
            {
                // A missing method, a vanished device, or a restricted namespace
                // is reported upstream as "blank", never as a thrown error.
            }
            return result;
        }, cancellationToken);
    }
}
