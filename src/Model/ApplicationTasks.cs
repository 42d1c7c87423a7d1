using System.Collections.Generic;
using X3000_ControlCenterCommon;

namespace X3000ControlCenterClient.Model
{
    /// <summary>
    /// Was ein Durchlauf des GlobalApplicationTimer aus den Auslöser-Dateien im Freigabeverzeichnis zu tun hat.
    /// </summary>
    public class ApplicationTasks
    {
        public bool IsUpdateAvailable { get; set; }
        public bool IsShutdownRequired { get; set; }
        public bool IsPSQLRegistrationRequired { get; set; }
        public bool IsWKCSetupRequired { get; set; }
        public bool IsStartAllRequested { get; set; }
        public List<ModulModel> StartableModules { get; } = new List<ModulModel>();
    }
}
