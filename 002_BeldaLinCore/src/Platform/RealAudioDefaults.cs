/*
 * Lists active audio endpoints, reads the default endpoint for a flow and role, and changes that
 * default. The two readers open a new NAudio enumerator on each call and dispose it and every
 * device they touch. SetDefault creates the Windows policy config object, calls it through a
 * hand-declared COM interface and then releases it. Each method turns COM and invalid-operation
 * errors into an empty list, null or false, and nothing is kept between calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using BeldaLin.Core.Abstractions;
using NAudio.CoreAudioApi;

namespace BeldaLin.Core.Platform;

/// <summary>
/// IAudioDefaults over Windows Core Audio: endpoints and defaults through NAudio's
/// MMDeviceEnumerator, and the default assignment through the system's IPolicyConfig, which
/// NAudio lacks. Reads give an empty list or null and writes false when Windows refuses.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RealAudioDefaults : IAudioDefaults
{
    public IReadOnlyList<AudioEndpoint> ListActive(AudioFlow flow)
    {
        // The list is made outside the try, so a failure partway through returns the endpoints
        // already added.
        var list = new List<AudioEndpoint>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The casts pass the number straight across, so AudioFlow's values must match NAudio's
            // DataFlow and AudioRole's must match Role.
            foreach (var device in enumerator.EnumerateAudioEndPoints((DataFlow)flow, DeviceState.Active))
            {
                // Each device is disposed as soon as its id and name are copied out.
                using (device) list.Add(new AudioEndpoint(device.ID, device.FriendlyName));
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
        }
        return list;
    }

    /// <summary>Null when the flow has no default for the role.</summary>
    public string GetDefaultId(AudioFlow flow, AudioRole role)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Either a false return or a null device means there is no default for that flow and
            // role.
            if (!enumerator.TryGetDefaultAudioEndpoint((DataFlow)flow, (Role)role, out var device) || device is null) return null!;
            using (device) return device.ID;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return null!;
        }
    }

    public bool SetDefault(string endpointId, AudioRole role)
    {
        object? client = null;
        try
        {
            // Constructing the ComImport class creates the COM object from its class id.
            client = new PolicyConfigClient();
            // The cast asks the object for IPolicyConfig, and any non-negative HRESULT counts as
            // success.
            return ((IPolicyConfig)client).SetDefaultEndpoint(endpointId, (Role)role) >= 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            // Releases the COM object at once, whether the call succeeded or failed.
            if (client != null) Marshal.ReleaseComObject(client);
        }
    }

    /// <summary>The system's policy config object (CPolicyConfigClient).</summary>
    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient
    {
    }

    /// <summary>
    /// IPolicyConfig as Windows 7 and later ship it; only SetDefaultEndpoint is called, the
    /// members before it keep the vtable order.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing. These members are never called
        /// and only hold their vtable slots, which is why their parameters are bare pointers.
        /// </summary>
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int useDefault, IntPtr format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int useDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);
        /// <summary>
        /// This is the eleventh slot, so adding, removing or reordering any member above it would
        /// call the wrong method.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }
}
