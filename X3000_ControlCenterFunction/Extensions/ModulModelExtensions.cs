using System.Diagnostics;
using System.IO;
using X3000_ControlCenterCommon;

namespace X3000_ControlCenterFunction.Extensions
{
    public static class ModulModelExtensions
    {
        /// <summary>
        /// Startet das Programm des Moduls (z. B. KASSE.exe) aus dir mit der WsNr als Argument und dir als Arbeitsverzeichnis.
        /// </summary>
        public static void Start(this ModulModel modul, string dir)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(dir, modul.ModulTyp + ".exe"), modul.WsNr)
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            Process.Start(startInfo)?.Dispose();
        }

        /// <summary>
        /// Beendet die laufenden Prozesse des Modul-Programms. Sie werden am Prozessnamen erkannt, nicht am
        /// Verzeichnis: offline gestartete Module (C:\Kasseoff) werden mit dem Kassenverzeichnis beendet.
        /// </summary>
        public static void Stop(this ModulModel modul, string dir)
        {
            X3000.EndProcesses(modul.ModulTyp.ToString());
        }

        /// <summary>
        /// Name der Markerdatei, die das laufende Modul offen hält, z. B. PRSTARTKASSE001.lock.
        /// </summary>
        public static string GetPRSTARTFilename(this ModulModel modul)
        {
            return "PRSTART" + modul.ModulTyp + modul.WsNr + ".lock";
        }
    }
}
