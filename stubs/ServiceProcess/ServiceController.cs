// Stand-in for Windows' Service Control Manager, as System.ServiceProcess shows it to a program; used only
// off Windows. The services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services that have an
// ImagePath, read from Mono's registry. Each one starts out Running when its Start value is 2 (automatic),
// else Stopped; Stop and Start change that state for the rest of the process. Mono's registry keeps key
// names in lower case, so the service names come out that way.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController : IDisposable
    {
        private const string Root = @"SYSTEM\CurrentControlSet\Services\";
        private static readonly Dictionary<string, ServiceControllerStatus> states =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; private set; }

        public string DisplayName
        {
            get
            {
                using (var k = Registry.LocalMachine.OpenSubKey(Root + ServiceName))
                    return (k == null ? null : k.GetValue("DisplayName") as string) ?? ServiceName;
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (states)
                {
                    ServiceControllerStatus s;
                    if (states.TryGetValue(ServiceName, out s)) return s;
                    using (var k = Registry.LocalMachine.OpenSubKey(Root + ServiceName))
                    {
                        if (k == null) throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                        s = Convert.ToInt32(k.GetValue("Start", 3)) == 2 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    }
                    return states[ServiceName] = s;
                }
            }
        }

        public bool CanStop { get { return Status == ServiceControllerStatus.Running; } }

        public void Stop() { Set(ServiceControllerStatus.Stopped); }

        public void Start() { Set(ServiceControllerStatus.Running); }

        private void Set(ServiceControllerStatus s)
        {
            // Reading Status first makes a service with no key throw, as the real one does.
            if (Status == s) throw new InvalidOperationException("Service " + ServiceName + " is already " + s + ".");
            lock (states) states[ServiceName] = s;
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            if (Status != desired) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }

        public static ServiceController[] GetServices()
        {
            var list = new List<ServiceController>();
            using (var k = Registry.LocalMachine.OpenSubKey(Root))
                if (k != null)
                    foreach (var name in k.GetSubKeyNames())
                        using (var s = k.OpenSubKey(name))
                            if (s != null && s.GetValue("ImagePath") != null) list.Add(new ServiceController(name));
            return list.ToArray();
        }

        public void Dispose() { }
    }
}
