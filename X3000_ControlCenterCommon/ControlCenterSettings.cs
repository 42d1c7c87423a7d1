/*
 * Loads the control center settings from an XML file with XmlSerializer and copies the result into
 * the instance Read was called on, so the same object can be read again later. XmlSerializer needs
 * the parameterless constructor to build its temporary instance; the file name only comes through
 * the other constructor. Read reports its outcome through ErrorNumber and ErrorMessage instead of
 * throwing. On a failure it leaves the previously loaded values as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace X3000_ControlCenterCommon
{
    /// <summary>
    /// Die Einstellungen aus X3000ControlCenter.xml im Freigabeverzeichnis. Read() füllt dieses
    /// Objekt selbst, damit alle, die es halten, nach einer Änderung der Datei die neuen Werte sehen.
    /// </summary>
    public class ControlCenterSettings
    {
        private readonly string _fileName;

        public ControlCenterSettings()
        {
        }

        public ControlCenterSettings(string fileName)
        {
            _fileName = fileName;
        }

        public string Lizenzname { get; set; }
        public string Kassenverzeichnis { get; set; }
        public string Freigabeverzeichnis { get; set; }
        public string PRSTARTDirectory { get; set; }
        public string DelayMs { get; set; }
        public string DelayStartMs { get; set; }
        public bool Fullscreen { get; set; }
        public bool WKCSetup { get; set; }
        /// <summary>
        /// The initialisers keep the lists non-null. When the file has no element for a list, the
        /// deserialised instance keeps its empty list and Read copies that.
        /// </summary>
        public List<MachineItem> MachineItems { get; set; } = new List<MachineItem>();
        public List<ModulModel> ModulItems { get; set; } = new List<ModulModel>();
        public List<CustomAppDetailsItem> CustomAppItems { get; set; } = new List<CustomAppDetailsItem>();

        /// <summary>
        /// 0 nach erfolgreichem Lesen, 1 wenn die Datei fehlt, 2 wenn sie nicht gelesen werden konnte.
        /// </summary>
        [XmlIgnore]
        public int ErrorNumber { get; private set; }

        [XmlIgnore]
        public string ErrorMessage { get; private set; }

        public void Read()
        {
            // With the parameterless constructor _fileName is null, and File.Exists returns false
            // for null, so this case also reports error 1.
            if (!File.Exists(_fileName))
            {
                ErrorNumber = 1;
                ErrorMessage = "Datei nicht gefunden: " + _fileName;
                return;
            }

            ControlCenterSettings read;
            try
            {
                using (var stream = File.OpenRead(_fileName))
                {
                    // A fresh instance is deserialised instead of this one, so a read that fails
                    // halfway cannot leave this object partly overwritten.
                    read = (ControlCenterSettings)new XmlSerializer(typeof(ControlCenterSettings)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                ErrorNumber = 2;
                // XmlSerializer usually wraps the actual parse error in an
                // InvalidOperationException, so the inner message is appended to keep the detail.
                ErrorMessage = ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
                return;
            }

            Lizenzname = read.Lizenzname;
            Kassenverzeichnis = read.Kassenverzeichnis;
            Freigabeverzeichnis = read.Freigabeverzeichnis;
            PRSTARTDirectory = read.PRSTARTDirectory;
            DelayMs = read.DelayMs;
            DelayStartMs = read.DelayStartMs;
            Fullscreen = read.Fullscreen;
            WKCSetup = read.WKCSetup;
            // The lists are replaced by reference, not merged. Code that kept a reference to an
            // old list still sees the old items.
            MachineItems = read.MachineItems;
            ModulItems = read.ModulItems;
            CustomAppItems = read.CustomAppItems;
            // Success clears any error left over from an earlier failed Read.
            ErrorNumber = 0;
            ErrorMessage = null;
        }
    }

    /// <summary>
    /// Ein PC der Anlage; IsChecked kennzeichnet ihn als WKC-Wartungskasse.
    /// </summary>
    public class MachineItem
    {
        public string Name { get; set; }
        public bool IsChecked { get; set; }
    }
}
