using X3000_ControlCenterCommon;

namespace X3000ControlCenterClient.Model.Global
{
    /// <summary>
    /// Die geladenen Einstellungen, für alle Teile des Clients an einer Stelle.
    /// </summary>
    public class ConfigurationContainer
    {
        public static ConfigurationContainer Instance { get; } = new ConfigurationContainer();

        private ConfigurationContainer()
        {
        }

        public ControlCenterSettings Settings { get; set; }

        /// <summary>
        /// true, solange das Freigabeverzeichnis nicht erreichbar ist und die Offline-Einstellungen gelten.
        /// </summary>
        public bool IsOffline { get; set; }
    }
}
