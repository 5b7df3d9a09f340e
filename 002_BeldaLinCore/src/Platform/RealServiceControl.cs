using BeldaLin.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace BeldaLin.Core.Platform
{
    /// <summary>
    /// IServiceControl backed by the real service control manager (System.ServiceProcess).
    /// Stop, Start and IsStoppedOrStopping swallow any exception and report false.
    /// </summary>
    public class RealServiceControl : IServiceControl
    {
        /// <summary>Stops the named service, waiting up to <paramref name="timeout"/> for it to reach Stopped.</summary>
        public bool Stop(string name, TimeSpan timeout)
        {
            try
            {
                using var sc = new ServiceController(name);
                // Already stopped or stopping counts as success once it reaches Stopped, and the
                // dependents check is skipped.
                if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                {
                    if (sc.Status == ServiceControllerStatus.StopPending)
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    return sc.Status == ServiceControllerStatus.Stopped;
                }

                // Don't stop if something running depends on this service: stopping it would
                // take those dependents down with it. A dependent already stopped doesn't count.
                if (GetRunningDependents(name).Count > 0)
                    return false;

                // Dependents are never stopped along with it; the check above has already refused
                // when any are running.
                sc.Stop(stopDependentServices: false);
                // WaitForStatus throws on timeout, which the catch turns into false.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return sc.Status == ServiceControllerStatus.Stopped;
            }
            catch
            {
                return false;
            }
        }

        public bool IsStoppedOrStopping(string name)
        {
            try
            {
                using var sc = new ServiceController(name);
                return sc.Status == ServiceControllerStatus.Stopped ||
                       sc.Status == ServiceControllerStatus.StopPending;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The service's dependents that are still running (not Stopped). Stopping the service
        /// cascades to all of these, taking whatever they run down with it.
        /// </summary>
        public IReadOnlyList<string> GetRunningDependents(string name)
        {
            // This method has no catch, so an unknown service name throws to the caller.
            using var sc = new ServiceController(name);
            var running = new List<string>();
            foreach (var dep in sc.DependentServices)
            {
                using (dep)
                {
                    // StopPending, Paused and the like count as running, since only Stopped is
                    // excluded.
                    if (dep.Status != ServiceControllerStatus.Stopped)
                        running.Add(dep.ServiceName);
                }
            }
            return running;
        }

        /// <summary>Starts the named service, waiting up to <paramref name="timeout"/> for it to reach Running.</summary>
        public bool Start(string name, TimeSpan timeout)
        {
            try
            {
                using var sc = new ServiceController(name);
                // Already running or starting counts as success once it reaches Running.
                if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                {
                    if (sc.Status == ServiceControllerStatus.StartPending)
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    return sc.Status == ServiceControllerStatus.Running;
                }

                sc.Start();
                // A timeout here throws and becomes false.
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }
    }
}
