using NLog;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace X3000ControlCenterClient.Functions
{
    static class Funktionen
    {
        private static readonly string APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        /// <summary>
        /// Startet den Client mit den Argumenten neu und beendet diese Instanz. Die Einzelinstanz wird
        /// vorher freigegeben, damit der neue Prozess nicht als zweite Instanz gilt.
        /// </summary>
        public static void Restart(string arguments = "")
        {
            logger.Info("X3000ControlCenter-Client wird neu gestartet | Args: " + arguments);
            App.ReleaseSingleInstance();
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, arguments) { WorkingDirectory = Directory.GetCurrentDirectory() });
            Application.Current.Shutdown();
        }

        public static void PostUpdate(string oldVersion)
        {
            logger.Info($"Update von Version {oldVersion} auf Version {APP_VERSION} abgeschlossen");
        }
    }
}
