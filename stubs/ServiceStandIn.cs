// Stand-in for Windows' service control manager (System.ServiceProcess) and WMI's Win32_Service
// (System.Management), compiled in when the build is not on Windows, where both only throw.
// Services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services: the string value ImagePath is
// the command line reported as PathName, and the string value Status ("Running" or "Stopped",
// absent: Stopped) holds the service's state. Only the members that ServiceHelper calls.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Answers the one query the program makes, "SELECT Name, PathName FROM Win32_Service": one
    /// object a service.
    /// </summary>
    internal class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query)
        {
        }

        public List<ManagementObject> Get()
        {
            var services = new List<ManagementObject>();

            using (var root = Registry.LocalMachine.OpenSubKey(ServiceProcess.ServiceController.ServicesKey))
            {
                if (root == null)
                    return services;

                foreach (var name in root.GetSubKeyNames())
                {
                    using (var key = root.OpenSubKey(name))
                    {
                        services.Add(new ManagementObject(new Dictionary<string, object>
                        {
                            ["Name"] = name,
                            ["PathName"] = key?.GetValue("ImagePath")
                        }));
                    }
                }
            }

            return services;
        }

        public void Dispose()
        {
        }
    }

    internal class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }
}

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    internal class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    internal class ServiceController : IDisposable
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (var key = OpenServiceKey(false))
                {
                    return key.GetValue("Status")?.ToString() == "Running"
                        ? ServiceControllerStatus.Running
                        : ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Polls the state until it holds; throws once the timeout has passed without it.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;

            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"Le service {serviceName} n'a pas atteint l'état {desiredStatus}.");

                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (var key = OpenServiceKey(true))
            {
                key.SetValue("Status", status.ToString());
            }
        }

        private RegistryKey OpenServiceKey(bool writable)
        {
            var key = Registry.LocalMachine.OpenSubKey($@"{ServicesKey}\{serviceName}", writable);

            if (key == null)
                throw new InvalidOperationException($"Service {serviceName} introuvable.");

            return key;
        }
    }
}
