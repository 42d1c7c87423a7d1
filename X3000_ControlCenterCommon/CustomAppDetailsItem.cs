namespace X3000_ControlCenterCommon
{
    public enum CustomAppType
    {
        Application,
        Service
    }

    /// <summary>
    /// Eine zusätzliche Anwendung oder ein Dienst, der auf HostName mitgestartet wird.
    /// </summary>
    public class CustomAppDetailsItem
    {
        /// <summary>
        /// Anzeigename; bei einem Dienst der Dienstname.
        /// </summary>
        public string Name { get; set; }
        public string HostName { get; set; }
        public bool IsActive { get; set; }
        public CustomAppType Type { get; set; }

        /// <summary>
        /// Pfad der Programmdatei einer Application.
        /// </summary>
        public string FilePath { get; set; }
    }
}
