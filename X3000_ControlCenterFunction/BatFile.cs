using System.Diagnostics;

namespace X3000_ControlCenterFunction
{
    public class BatFile
    {
        private readonly string _path;

        public BatFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Führt die Batchdatei aus, wartet auf ihr Ende und gibt ihren Exit-Code zurück.
        /// Ohne Shell gestartet führt Windows eine .bat über cmd.exe aus.
        /// </summary>
        public int Run()
        {
            using (Process process = Process.Start(new ProcessStartInfo(_path) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
