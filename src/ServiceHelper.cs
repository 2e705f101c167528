/*
 * Stops the Windows services whose executable lies inside the install folders and restarts them
 * after the update, and kills processes by fixed names. Updater calls StopServices, then
 * KillProcesses and the DLL copy, and finally passes the returned list to RestartServices. That
 * list is the only state shared between the calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace AlmeVex
{
    /// <summary>
    /// Holds one matched service and whether it was running when found; entries with WasRunning
    /// false are skipped on restart.
    /// </summary>
    internal class ServiceInfo
    {
        public string Name { get; set; }
        public bool WasRunning { get; set; }
    }

    internal static class ServiceHelper
    {
        public static List<ServiceInfo> StopServices(
            IEnumerable<string> installDirectories)
        {
            var runningServices = new List<ServiceInfo>();

            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, PathName FROM Win32_Service"))
            {
                foreach (ManagementObject service in searcher.Get())
                {
                    var name = service["Name"]?.ToString();
                    var path = service["PathName"]?.ToString();

                    if (string.IsNullOrWhiteSpace(name) ||
                        string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    // Trimming quotes, then cutting just after the first ".exe", reduces a command
                    // line to the executable path. For example, "C:\App\svc.exe" -x loses only its
                    // leading quote here and becomes C:\App\svc.exe after the cut.
                    path = path.Trim('"');

                    var exeIndex = path.IndexOf(
                        ".exe",
                        StringComparison.OrdinalIgnoreCase);

                    if (exeIndex < 0)
                        continue;

                    path = path.Substring(0, exeIndex + 4);

                    // The folder is matched up to a separator, so "C:\App" does not match "C:\App2".
                    var belongsToTargets = installDirectories.Any(dir =>
                        path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

                    if (!belongsToTargets)
                        continue;

                    using (var controller = new ServiceController(name))
                    {
                        var wasRunning =
                            controller.Status == ServiceControllerStatus.Running;

                        // Only running services are stopped. WaitForStatus throws if the service
                        // is not stopped within 30 seconds, which leads to the catch.
                        if (wasRunning)
                        {
                            Logger.Info($"Arrêt du service {name}");

                            try
                            {
                                controller.Stop();

                                controller.WaitForStatus(
                                    ServiceControllerStatus.Stopped,
                                    TimeSpan.FromSeconds(30));
                            }
                            catch
                            {
                                // The services already stopped are started again before aborting.
                                RestartServices(runningServices);
                                // The exception propagates out before Updater's try block begins,
                                // so this rollback is the only restart these services get.
                                throw;
                            }
                        }

                        runningServices.Add(new ServiceInfo
                        {
                            Name = name,
                            WasRunning = wasRunning
                        });
                    }
                }
            }

            return runningServices;
        }

        public static void RestartServices(IEnumerable<ServiceInfo> services)
        {
            // Services restart in the order they were stopped. An exception from Start or the wait
            // ends the loop, so the services after it are not started.
            foreach (var service in services.Where(s => s.WasRunning))
            {
                using (var controller = new ServiceController(service.Name))
                {
                    Logger.Info($"Redémarrage du service {service.Name}");

                    controller.Start();

                    controller.WaitForStatus(
                        ServiceControllerStatus.Running,
                        TimeSpan.FromSeconds(30));
                }
            }
        }

        /// <summary>
        /// The names carry no ".exe" extension, as GetProcessesByName expects.
        /// </summary>
        public static void KillProcesses()
        {
            Kill("BRIDATOGestionServiceGED");
            Kill("BRIDATOServiceGed");
            Kill("ACDOCRRest");
        }

        private static void Kill(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                Logger.Info(
                    $"Arrêt du processus {process.ProcessName} ({process.Id})");

                process.Kill();
                // Kill does not wait for the process to end, so this wait ensures it has exited
                // before Updater copies the DLL.
                process.WaitForExit();
            }
        }
    }
}
