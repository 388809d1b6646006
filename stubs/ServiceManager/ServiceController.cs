// Stand-in for Windows' service control manager (System.ServiceProcess.ServiceController), whose
// Mono version throws NotImplementedException off Windows. The installed services are the subkeys
// of HKLM\System\CurrentControlSet\Services in the registry; a service's status is kept in a value
// of its key. Mono's registry keeps key names lower-cased, so a service's name as registered is read
// from its key's value "StandInName", else from its DisplayName when that is the key's name in
// another case, else it is the key's name. No process is started or stopped: only the state the
// library reads is kept.
using Microsoft.Win32;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// The states of a service, with Windows' numbers.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    /// <summary>
    /// A service registered under HKLM\System\CurrentControlSet\Services.
    /// </summary>
    public class ServiceController : IDisposable
    {
        private const string strServicesPath = @"System\CurrentControlSet\Services";
        private const string strStatusValueName = "StandInStatus";
        private const string strNameValueName = "StandInName";

        /// <summary>
        /// Opens the service with this name; throws InvalidOperationException when none is installed.
        /// </summary>
        public ServiceController(string name)
        {
            using (RegistryKey key = OpenKey(name, false))
                if (key == null)
                    throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
            ServiceName = name;
        }

        public string ServiceName { get; }

        public string DisplayName
        {
            get
            {
                using (RegistryKey key = OpenKey(ServiceName, false))
                    return key?.GetValue("DisplayName") as string ?? ServiceName;
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenKey(ServiceName, false))
                {
                    if (key == null)
                        throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                    return (ServiceControllerStatus)Convert.ToInt32(key.GetValue(strStatusValueName, (int)ServiceControllerStatus.Stopped));
                }
            }
        }

        /// <summary>
        /// Starts the service; throws when it is already running, as Windows does.
        /// </summary>
        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.");
            SetStatus(ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops the service; throws when it is not running, as Windows does.
        /// </summary>
        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.");
            SetStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Waits until the service has the status; throws when it hasn't within the time.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime dtEnd = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= dtEnd)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Releases the service; the stand-in holds no handle.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// The services installed on this machine.
        /// </summary>
        public static ServiceController[] GetServices()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strServicesPath))
                return key == null ? new ServiceController[0] : key.GetSubKeyNames().Select(name => new ServiceController(RegisteredName(name))).ToArray();
        }

        /// <summary>
        /// The name the service was registered under, in its own case.
        /// </summary>
        private static string RegisteredName(string strKeyName)
        {
            using (RegistryKey key = OpenKey(strKeyName, false))
            {
                if (key?.GetValue(strNameValueName) is string strName && strName.Equals(strKeyName, StringComparison.OrdinalIgnoreCase))
                    return strName;
                if (key?.GetValue("DisplayName") is string strDisplayName && strDisplayName.Equals(strKeyName, StringComparison.OrdinalIgnoreCase))
                    return strDisplayName;
                return strKeyName;
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = OpenKey(ServiceName, true))
                key.SetValue(strStatusValueName, (int)status, RegistryValueKind.DWord);
        }

        private static RegistryKey OpenKey(string name, bool bWritable) => Registry.LocalMachine.OpenSubKey($@"{strServicesPath}\{name}", bWritable);
    }

    /// <summary>
    /// Thrown when a service has not reached a status in time.
    /// </summary>
    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }
}
