/*
 * Starts and stops a custom app on a thread-pool thread, branching on its Type. A service is
 * driven through ServiceController to Running or Stopped and waited for. An application is
 * launched from its own directory, or every process with its file name is ended. Any exception
 * surfaces through the returned Task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using X3000_ControlCenterCommon;

namespace X3000_ControlCenterFunction.Extensions
{
    public static class CustomAppDetailsItemExtensions
    {
        /// <summary>
        /// Upper bound for WaitForStatus. When it is exceeded, WaitForStatus throws
        /// System.ServiceProcess.TimeoutException, which faults the task.
        /// </summary>
        private static readonly TimeSpan _serviceTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Startet die Anwendung bzw. startet den Dienst und wartet, bis er läuft.
        /// </summary>
        public static Task Start(this CustomAppDetailsItem app)
        {
            return Task.Run(() =>
            {
                if (app.Type == CustomAppType.Service)
                {
                    setServiceStatus(app.Name, ServiceControllerStatus.Running);
                }
                else
                {
                    var startInfo = new ProcessStartInfo(app.FilePath)
                    {
                        WorkingDirectory = Path.GetDirectoryName(app.FilePath),
                        UseShellExecute = false
                    };
                    // Disposing only releases the Process handle; the started program keeps
                    // running.
                    Process.Start(startInfo)?.Dispose();
                }
            });
        }

        /// <summary>
        /// Beendet die Prozesse der Anwendung bzw. stoppt den Dienst und wartet, bis er gestoppt ist.
        /// </summary>
        public static Task Stop(this CustomAppDetailsItem app)
        {
            return Task.Run(() =>
            {
                if (app.Type == CustomAppType.Service)
                {
                    setServiceStatus(app.Name, ServiceControllerStatus.Stopped);
                }
                else
                {
                    // Ends every process with the file name minus its extension, wherever it was
                    // started from; for example, C:\Tools\Sync.exe gives Sync.
                    X3000.EndProcesses(Path.GetFileNameWithoutExtension(app.FilePath));
                }
            });
        }

        private static void setServiceStatus(string serviceName, ServiceControllerStatus status)
        {
            using (var service = new ServiceController(serviceName))
            {
                // Start is called only from Stopped. In any other state, such as StartPending, the
                // code just waits below.
                if (status == ServiceControllerStatus.Running && service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
                else if (status == ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                {
                    service.Stop();
                }
                // The wait happens in every case, so the task completes only when the target
                // status is reached or the timeout throws.
                service.WaitForStatus(status, _serviceTimeout);
            }
        }
    }
}
