/*
 * Process and file operations on a PC that runs the modules. It ends module programs by process
 * name, copies the share to the offline directory for the WKC setup, and registers the DLLs of the
 * PSQL folder with regsvr32. The copy and registration methods log each failure, keep going, and
 * return the overall result as a bool. EndProcesses only swallows the exception for an already
 * exited process and passes every other one to its caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using NLog;
using X3000_ControlCenterCommon;

namespace X3000_ControlCenterFunction
{
    public static class X3000
    {
        /// <summary>
        /// Default target of ClientWKCSetup; the internal overload accepts another one.
        /// </summary>
        private const string OFFLINE_DIR = @"C:\Kasseoff";
        /// <summary>
        /// After Kill, each process gets up to 10 s to exit. After that EndProcesses moves on even
        /// if the process is still running.
        /// </summary>
        private const int EXIT_TIMEOUT_MS = 10000;
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        /// <summary>
        /// Beendet alle Modul-Programme (jeder ModulTyp), die auf diesem PC laufen.
        /// </summary>
        public static void KillAllProcesses()
        {
            // Enum.GetValues covers every ModulTyp value, so a new type is ended here without a
            // change. The catch per type keeps one failure from skipping the rest.
            foreach (ModulTyp typ in Enum.GetValues(typeof(ModulTyp)))
            {
                try
                {
                    EndProcesses(typ.ToString());
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "{0} konnte nicht beendet werden", typ);
                }
            }
        }

        /// <summary>
        /// Kopiert die Programmdateien des Freigabeverzeichnisses nach C:\Kasseoff, ohne Laufzeitdateien (*.lock, *.bew).
        /// False, wenn etwas nicht kopiert werden konnte.
        /// </summary>
        public static bool ClientWKCSetup(string share)
        {
            return ClientWKCSetup(share, OFFLINE_DIR);
        }

        internal static bool ClientWKCSetup(string share, string target)
        {
            string[] files;
            try
            {
                // The full recursive file list is taken before any copying. If the share cannot be
                // listed, nothing is copied and false is returned.
                files = Directory.GetFiles(share, "*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Verzeichnis {0} konnte nicht gelesen werden", share);
                return false;
            }

            bool result = true;
            foreach (string file in files)
            {
                // Lower-cased first, so .LOCK and .Bew are skipped as well.
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".lock" || extension == ".bew")
                {
                    continue;
                }

                try
                {
                    // The relative path is cut off by the length of share. For example, share
                    // S:\X3000 and file S:\X3000\bin\a.dll give \bin\a.dll, which is trimmed to
                    // bin\a.dll, so the target is C:\Kasseoff\bin\a.dll. Without the trim,
                    // Path.Combine would return the rooted \bin\a.dll and ignore target.
                    string destination = Path.Combine(target, file.Substring(share.Length).TrimStart('\\', '/'));
                    // Subdirectories of the share are recreated under target before the copy.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Existing files are overwritten. A failure sets the result to false, but the
                    // remaining files are still copied.
                    File.Copy(file, destination, true);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Datei {0} konnte nicht kopiert werden", file);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Registriert jede DLL im PSQL-Ordner des Freigabeverzeichnisses mit regsvr32 /s. True nur, wenn alle gelangen.
        /// </summary>
        public static bool RegisterPsqlDLL(string share)
        {
            string[] dlls;
            try
            {
                // Only the top level of share\PSQL is searched, for *.dll files.
                dlls = Directory.GetFiles(Path.Combine(share, "PSQL"), "*.dll");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "PSQL-Verzeichnis in {0} konnte nicht gelesen werden", share);
                return false;
            }

            bool result = true;
            foreach (string dll in dlls)
            {
                // &= does not short-circuit, so register runs for each DLL even after an earlier
                // one failed.
                result &= register(dll);
            }
            return result;
        }

        /// <summary>
        /// Beendet alle Prozesse mit diesem Namen (unter Windows der Dateiname ohne .exe) und wartet auf ihr Ende.
        /// </summary>
        internal static void EndProcesses(string processName)
        {
            // GetProcessesByName returns every process of that name on this PC, whichever session
            // started it.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        process.Kill();
                        // Kill only requests termination; the wait lets the process actually end
                        // before the caller continues.
                        process.WaitForExit(EXIT_TIMEOUT_MS);
                    }
                    catch (InvalidOperationException)
                    {
                        // schon beendet
                    }
                }
            }
        }

        private static bool register(string dll)
        {
            try
            {
                // The path is quoted so spaces in it survive. /s runs regsvr32 without message
                // boxes, which would otherwise block WaitForExit.
                var startInfo = new ProcessStartInfo("regsvr32", "/s \"" + dll + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    // regsvr32 reports success with exit code 0; any other code counts as a
                    // failure.
                    if (process.ExitCode == 0)
                    {
                        logger.Info("{0} wurde registriert", dll);
                        return true;
                    }
                    logger.Error("{0} konnte nicht registriert werden | ExitCode: {1}", dll, process.ExitCode);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "{0} konnte nicht registriert werden", dll);
                return false;
            }
        }
    }
}
