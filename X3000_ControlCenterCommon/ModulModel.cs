using System.ComponentModel;
using System.Xml.Serialization;

namespace X3000_ControlCenterCommon
{
    /// <summary>
    /// Die Modul-Programme; der Name ist der Name der Programmdatei.
    /// </summary>
    public enum ModulTyp
    {
        KASSE
    }

    public class ModulModel : INotifyPropertyChanged
    {
        private bool _run;

        public event PropertyChangedEventHandler PropertyChanged;

        public ModulTyp ModulTyp { get; set; }

        /// <summary>
        /// Arbeitsplatznummer, dreistellig wie in startNNN.bew.
        /// </summary>
        public string WsNr { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// Läuft das Modul? Wird nicht gespeichert, sondern vom Dashboard ermittelt.
        /// </summary>
        [XmlIgnore]
        public bool Run
        {
            get { return _run; }
            set
            {
                if (_run != value)
                {
                    _run = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Run)));
                }
            }
        }
    }
}
