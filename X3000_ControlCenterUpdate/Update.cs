/*
 * Replaces the client's files in the current working directory with those of an update zip. The
 * zip is copied next to the client and extracted into a fresh tmp folder. Each extracted file is
 * then moved to the same relative path, and the file it replaces is kept as *.old. Errors are
 * logged and rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using NLog;

namespace X3000_ControlCenterUpdate
{
    public static class Update
    {
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        /// <summary>
        /// Aktualisiert den Client im Arbeitsverzeichnis aus dem Zip: über X3000CCC.zip und tmp im Arbeitsverzeichnis,
        /// jede ersetzte Datei wird vorher in *.old umbenannt. Wirft bei einem Fehler.
        /// </summary>
        public static void ControlCenterClient(string zipPath)
        {
            // The current directory decides what is updated, not the location of the executable.
            string workingDir = Directory.GetCurrentDirectory();
            string zip = Path.Combine(workingDir, "X3000CCC.zip");
            string tmp = Path.Combine(workingDir, "tmp");
            try
            {
                File.Copy(zipPath, zip, true);
                if (Directory.Exists(tmp))
                {
                    // Leftovers from an earlier run are removed, because ExtractToDirectory throws
                    // when a file it extracts already exists.
                    Directory.Delete(tmp, true);
                }
                ZipFile.ExtractToDirectory(zip, tmp);

                foreach (string file in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                {
                    // tmp.Length + 1 also skips the separator. For example, tmp C:\App\tmp and
                    // file C:\App\tmp\lib\x.dll give lib\x.dll, so the target is C:\App\lib\x.dll.
                    replace(file, Path.Combine(workingDir, file.Substring(tmp.Length + 1)));
                }
                logger.Info("X3000ControlCenter-Client wurde aus {0} aktualisiert", zipPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "X3000ControlCenter-Client konnte nicht aus {0} aktualisiert werden", zipPath);
                throw;
            }
        }

        private static void replace(string newFile, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target))
            {
                // File.Move fails when the destination exists, so an older .old is deleted first.
                // File.Delete does nothing when that file is missing.
                File.Delete(target + ".old");
                File.Move(target, target + ".old");
            }
            // If a move throws, the files moved so far keep their new versions, with the previous
            // ones as .old.
            File.Move(newFile, target);
        }
    }
}
