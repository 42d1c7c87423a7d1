/*
 * Runs sequential module starts behind a MahApps progress dialog. The dialog message shows the
 * type and WsNr of the module being started.
 */
using MahApps.Metro.Controls.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using X3000_ControlCenterCommon;
using X3000_ControlCenterFunction.Extensions;

namespace X3000ControlCenterClient.General
{
    static class Common
    {
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        /// <summary>
        /// Startet die Module nacheinander aus dir, mit delayMs Wartezeit zwischen zwei Starts. Ein
        /// Modul, das nicht startet, wird protokolliert; die übrigen werden trotzdem gestartet.
        /// </summary>
        public static async Task StartAll(ProgressDialogController controller, int delayMs, List<ModulModel> modules, string dir)
        {
            for (int i = 0; i < modules.Count; i++)
            {
                ModulModel modul = modules[i];
                // The delay only falls between starts: three modules with delayMs 2000 wait twice,
                // about 4 s in all, and the first starts at once.
                if (i > 0)
                    await Task.Delay(delayMs);

                controller.SetMessage($"Starte {modul.ModulTyp} {modul.WsNr}");
                try
                {
                    // Start returns once the process is launched; it does not wait for the module
                    // to be ready.
                    modul.Start(dir);
                    // The machine name is appended to the log line only when it is set.
                    logger.Info($@"Modul-START | {modul.ModulTyp} {modul.WsNr}{((string.IsNullOrEmpty(modul.MachineName)) ? "" : $" auf {modul.MachineName}")}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{modul.ModulTyp} {modul.WsNr} konnte nicht gestartet werden");
                }
            }
        }
    }
}
