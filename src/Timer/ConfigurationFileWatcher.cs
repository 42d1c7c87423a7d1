/*
 * Watches the shared directory named in the settings for writes to X3000ControlCenter.xml. After
 * each write it rereads the shared ControlCenterSettings object and raises OnConfigurationChanged.
 * After a successful read it copies the file into the working directory as an offline copy when
 * this machine is checked for WKC setup, and otherwise deletes that copy. On a watcher error it
 * polls until the share is reachable again, rebuilds the watcher, rereads and notifies. Reload
 * runs the same read-and-notify path on demand.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using X3000_ControlCenterCommon;
using X3000ControlCenterClient.Functions;
using X3000ControlCenterClient.Model.Global;

namespace X3000ControlCenterClient.Timer
{
    class ConfigurationFileWatcher
    {
        /// <summary>
        /// Captured once when the type is first used, so the offline copy stays under this
        /// directory even if the current directory changes later.
        /// </summary>
        private static readonly string WORKING_DIR = Directory.GetCurrentDirectory();
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        private FileSystemWatcher _filewatcher;
        private ControlCenterSettings _settings;

        public event EventHandler OnConfigurationChanged;

        public ConfigurationFileWatcher()
        {
            // The settings object is shared through ConfigurationContainer and refreshed in place
            // by Read, so other holders of the same instance see each reread.
            _settings = ConfigurationContainer.Instance.Settings;
            initFileWatcher();
        }

        /// <summary>
        /// FileWatcher initialisieren.
        /// </summary>
        private void initFileWatcher()
        {
            _filewatcher = new FileSystemWatcher();
            _filewatcher.NotifyFilter = NotifyFilters.LastWrite;
            _filewatcher.Filter = "X3000ControlCenter.xml";
            // Setting Path to a directory that does not exist throws ArgumentException, so
            // construction fails while the share is unreachable.
            _filewatcher.Path = _settings.Freigabeverzeichnis;
            // With no SynchronizingObject, Changed and Error are raised on thread-pool threads, so
            // OnConfigurationChanged subscribers run off the UI thread.
            _filewatcher.Changed += settingsFileChanged;
            _filewatcher.Error += filewatcher_Error;
            _filewatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// XML-Datei in Objekt einlesen.
        /// </summary>
        private void readSettings()
        {
            // Cleared before reading, so the flag is false even when the read below fails.
            ConfigurationContainer.Instance.IsOffline = false;
            _settings.Read();
            if (_settings.ErrorNumber != 0)
            {
                logger.Error($@"{_settings.Freigabeverzeichnis}\X3000ControlCenter.xml konnte nicht eingelesen werden | Message: {_settings.ErrorMessage}");
                return;
            }

            // ControlCenterSettings für "Offline" zur Verfügung stellen
            try
            {
                // Copies only when WKC setup is on and some checked machine item matches this
                // machine's name ignoring case, e.g. item "kasse1" on machine KASSE1; in every
                // other case an existing offline copy is deleted.
                if (_settings.WKCSetup && _settings.MachineItems.Where(m => m.Name.ToUpper() == Environment.MachineName.ToUpper() && m.IsChecked).FirstOrDefault() != null)
                    File.Copy(_settings.Freigabeverzeichnis + @"\X3000ControlCenter.xml", $@"{WORKING_DIR}\ControlCenterOfflineSettings.xml", true);
                else
                {
                    if (File.Exists($@"{WORKING_DIR}\ControlCenterOfflineSettings.xml"))
                        File.Delete($@"{WORKING_DIR}\ControlCenterOfflineSettings.xml");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Fehler beim Erstellen der Offline-Settings.");
            }
        }

        /// <summary>
        /// Error bei lesen des Laufwerkes
        /// Wenn Fehler: Warten bis Laufwerk wieder Online.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void filewatcher_Error(object sender, ErrorEventArgs e)
        {
            logger.Error($"{e.GetException().Message} | Path: {_filewatcher.Path}");
            // Polls on background tasks every five seconds until the share answers; the handler
            // returns to the watcher at the first await and resumes later.
            while (!await System.Threading.Tasks.Task.Factory.StartNew(() => NetworkDirectory.Exists(_settings.Freigabeverzeichnis)))
            {
                await System.Threading.Tasks.Task.Factory.StartNew(() => { System.Threading.Thread.Sleep(5000); });
            }

            logger.Info($"Pfad ist wieder verfügbar | Path: {_settings.Freigabeverzeichnis}");
            // FileWatcher neu einlesen
            _filewatcher.Dispose();
            // The watcher that raised Error is disposed and replaced rather than reused, and the
            // new one takes the current settings path.
            initFileWatcher();
            // Settings einlesen
            readSettings();
            // UI informieren
            OnConfigurationChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// FileWatcher hat X3000ControlCenter.xml geändert.
        /// Event OnConfigurationChanged feuern.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void settingsFileChanged(object sender, FileSystemEventArgs e)
        {
            // Settings lesen.
            readSettings();
            // UI informieren
            OnConfigurationChanged?.Invoke(this, new EventArgs());
        }

        internal void Reload()
        {
            // Settings lesen.
            readSettings();
            // UI informieren
            OnConfigurationChanged?.Invoke(this, new EventArgs());
        }
    }
}
