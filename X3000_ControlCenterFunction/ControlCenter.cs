/*
 * Manages Windows shortcuts through the WSH COM object WshShell. It creates one desktop shortcut
 * per module that launches the module program with its WsNr, and it removes shortcuts from both
 * startup folders by target file name. IsAdministrator reports whether the current process runs in
 * the Administrators role. Errors while creating a shortcut are logged per shortcut; errors while
 * deleting are not caught.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using IWshRuntimeLibrary;
using NLog;
using X3000_ControlCenterCommon;
using File = System.IO.File;

namespace X3000_ControlCenterFunction
{
    public static class ControlCenter
    {
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        /// <summary>
        /// Legt für jedes Modul eine Desktop-Verknüpfung an, die sein Programm aus dir mit seiner WsNr startet.
        /// </summary>
        public static void CreateIcons(IEnumerable<ModulModel> modules, string dir)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var shell = new WshShell();
            foreach (ModulModel modul in modules)
            {
                // Both the .lnk file and its description use this name; for example, KASSE with
                // WsNr 001 gives KASSE 001.lnk. An existing shortcut of that name is opened by
                // CreateShortcut and overwritten by Save.
                string name = modul.ModulTyp + " " + modul.WsNr;
                try
                {
                    var shortcut = (IWshShortcut)shell.CreateShortcut(Path.Combine(desktop, name + ".lnk"));
                    shortcut.Description = name;
                    shortcut.WorkingDirectory = dir;
                    shortcut.TargetPath = Path.Combine(dir, modul.ModulTyp + ".exe");
                    shortcut.Arguments = modul.WsNr;
                    shortcut.Save();
                }
                catch (Exception ex)
                {
                    // Caught per module, so one failing shortcut does not stop the others.
                    logger.Error(ex, "Verknüpfung {0} konnte nicht erstellt werden", name);
                }
            }
        }

        /// <summary>
        /// Entfernt die Verknüpfungen auf exeName aus dem Autostart-Ordner des Benutzers und dem gemeinsamen.
        /// </summary>
        public static void DeleteShortcutsFromStartupFolders(string exeName)
        {
            // The per-user and the all-users startup folder are both searched. An exception in the
            // first folder means the second is never reached.
            DeleteShortcuts(Environment.GetFolderPath(Environment.SpecialFolder.Startup), exeName);
            DeleteShortcuts(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), exeName);
        }

        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Under UAC this is true only for an elevated process, because the filtered token
                // does not carry the Administrators role.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        internal static void DeleteShortcuts(string folder, string exeName)
        {
            // A missing startup folder is not an error; nothing is done.
            if (!Directory.Exists(folder))
            {
                return;
            }

            var shell = new WshShell();
            foreach (string file in Directory.GetFiles(folder, "*.lnk"))
            {
                var shortcut = (IWshShortcut)shell.CreateShortcut(file);
                // Only the file name of the target is compared, ignoring case, so exeName
                // KASSE.exe matches shortcuts to C:\A\kasse.exe and D:\B\KASSE.EXE alike.
                if (string.Equals(Path.GetFileName(shortcut.TargetPath), exeName, StringComparison.OrdinalIgnoreCase))
                {
                    // No exception is caught here. A file that cannot be deleted ends the loop,
                    // and the error goes to the caller.
                    File.Delete(file);
                    logger.Info("Verknüpfung {0} wurde entfernt", file);
                }
            }
        }
    }
}
