// Stand-in for the Windows service manager's client API (System.ServiceProcess), which this machine lacks. The
// services are the lines of the file that the WindowsServicesFilePath setting names, relative to the program's folder.
using System.Configuration;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get; private set; } = ServiceControllerStatus.Running;

        public static ServiceController[] GetServices() => GetServiceNames().Select(n => new ServiceController(n)).ToArray();

        public void Stop() => Status = ServiceControllerStatus.Stopped;

        public void Start() => Status = ServiceControllerStatus.StartPending;

        /// <summary>
        /// Sets the status at once, ignoring timeout; the real one waits, then throws.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) => Status = desiredStatus;

        public void Dispose()
        {
        }

        private static string[] GetServiceNames()
        {
            var path = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["WindowsServicesFilePath"] ?? "services.txt");
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }
    }
}
