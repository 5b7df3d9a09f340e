using BeldaLin.Core.Abstractions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// IServiceQuery backed by the real service control manager (System.ServiceProcess).
    /// The whole enumeration is non-throwing: any exception yields whatever was gathered so far.
    /// </summary>
    public class RealServiceQuery : IServiceQuery
    {
        /// <summary>
        /// Reads <c>CanStop</c> through the given getter, reporting false if it throws
        /// (e.g. when the service's status cannot be queried).
        /// </summary>
        public static bool SafeGetCanStop(Func<bool> canStopGetter)
        {
            try { return canStopGetter(); }
            catch { return false; }
        }

        public IReadOnlyList<ServiceInfo> List()
        {
            var result = new List<ServiceInfo>();
            try
            {
                // If the listing itself throws, the result is an empty list.
                var services = ServiceController.GetServices();
                for (int i = 0; i < services.Length; i++)
                {
                    var sc = services[i];
                    try
                    {
                        // The inner catch drops just this service; the outer finally still
                        // disposes its controller.
                        try
                        {
                            bool running = sc.Status == ServiceControllerStatus.Running;
                            // CanStop can throw on its own, so it is guarded separately and reads
                            // as false then, keeping the entry.
                            bool canStop = SafeGetCanStop(() => sc.CanStop);
                            // ServiceStartMode has no value for delayed automatic start, so it is
                            // read from the registry: Automatic && DelayedAutostart==1.
                            bool delayedAutoStart = false;
                            string imagePath = null;
                            try
                            {
                                using (var key = Registry.LocalMachine.OpenSubKey(
                                    @"SYSTEM\CurrentControlSet\Services\" + sc.ServiceName))
                                {
                                    // DelayedAutostart is read only for Automatic services; for
                                    // other start modes the flag is ignored.
                                    if (sc.StartType == ServiceStartMode.Automatic)
                                    {
                                        var delayed = key?.GetValue("DelayedAutostart");
                                        // Only a DWORD value of exactly 1 counts; a missing key or
                                        // any other value leaves it false.
                                        if (delayed is int dAuto && dAuto == 1)
                                            delayedAutoStart = true;
                                    }
                                    // DoNotExpandEnvironmentNames keeps "%SystemRoot%" tokens literal
                                    // instead of expanding them in the current process environment.
                                    imagePath = key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                                }
                            }
                            catch
                            {
                                // best-effort: a registry read failing here must not discard the
                                // whole entry — falls through to plain "Automatic" with a null ImagePath.
                            }

                            string startMode = sc.StartType switch
                            {
                                ServiceStartMode.Automatic => delayedAutoStart ? "AutomaticDelayed" : "Automatic",
                                ServiceStartMode.Manual => "Manual",
                                ServiceStartMode.Disabled => "Disabled",
                                _ => sc.StartType.ToString(),
                            };

                            result.Add(new ServiceInfo(sc.ServiceName, sc.DisplayName, running, startMode, imagePath, canStop));
                        }
                        catch
                        {
                            // best-effort: skip this entry
                        }
                    }
                    finally
                    {
                        sc.Dispose();
                    }
                }
            }
            catch
            {
                // best-effort: fall through to return whatever was enumerated
            }
            return result;
        }
    }
}
