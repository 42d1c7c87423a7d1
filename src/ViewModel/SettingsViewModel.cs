/*
 * View model for the settings window. The loaded command copies the license name,
 * Kassenverzeichnis and the per-machine WKC flag from the shared settings into bindable
 * properties. The save command checks that the edited Kassenverzeichnis is reachable, writes it to
 * kassenverzeichnis.txt in the working directory and restarts the client. BtnSaveVisibility turns
 * visible when Kassenverzeichnis or RunAsAdmin changes, and is hidden after loading or after a
 * rejected path. RunAsAdmin has no backing field and reads and writes runasadmin.txt in the
 * working directory directly.
 */
using MahApps.Metro.Controls.Dialogs;
using NLog;
using X3000_ControlCenterCommon;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using X3000ControlCenterClient.Functions;
using X3000ControlCenterClient.Model.Global;

namespace X3000ControlCenterClient.ViewModel
{
    class SettingsViewModel : MVVMBase
    {
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

        private ControlCenterSettings _settings;
        private IDialogCoordinator _dialogCoordinator;
        private Visibility _btnSaveVisibility;
        private string _kassenverzeichnis;
        private string _lizenzName;
        private bool _wkcSetup;

        public SettingsViewModel(IDialogCoordinator instance)
        {
            _dialogCoordinator = instance;
            _settings = ConfigurationContainer.Instance.Settings;
            setupCommand();
        }

        #region Properties
        /// <summary>
        /// Button "Übernehmen" Visibility
        /// </summary>
        public Visibility BtnSaveVisibility
        {
            get { return _btnSaveVisibility; }
            set
            {
                _btnSaveVisibility = value;
                OnPropertyChanged("BtnSaveVisibility");
            }
        }

        /// <summary>
        /// Kassenverzeichnis (UNC-Pfad) an dem die Server-Applikation arbeitet
        /// </summary>
        public string Kassenverzeichnis
        {
            get { return _kassenverzeichnis; }
            set
            {
                // Only a real change shows the save button; assigning the path it already holds
                // leaves the button as it is.
                if (_kassenverzeichnis != value)
                {
                    _kassenverzeichnis = value;
                    BtnSaveVisibility = Visibility.Visible;
                    OnPropertyChanged("Kassenverzeichnis");
                }
            }
        }

        /// <summary>
        /// Lizenzname
        /// </summary>
        public string LizenzName
        {
            get { return _lizenzName; }
            set
            {
                if (_lizenzName != value)
                {
                    _lizenzName = value;
                    OnPropertyChanged("LizenzName");
                }
            }
        }

        /// <summary>
        /// Checkbox-Wert ob Kasse als WKC -Wartungskasse eingerichtet ist
        /// </summary>
        public bool WKCSetup
        {
            get { return _wkcSetup; }
            set
            {
                if (_wkcSetup != value)
                {
                    _wkcSetup = value;
                    OnPropertyChanged("WKCSetup");
                }
            }
        }

        public bool RunAsAdmin
        {
            get
            {
                FileInfo adminTxt = new FileInfo(Directory.GetCurrentDirectory() + @"\runasadmin.txt");
                // True only for an existing, non-empty file; an empty runasadmin.txt reads as
                // false.
                if (adminTxt.Exists && adminTxt.Length > 0)
                    return true;
                else
                    return false;
            }

            set
            {
                // The file is written only when absent, so any existing contents, even an empty
                // file, are kept as they are.
                if (value)
                {
                    if (!File.Exists(Directory.GetCurrentDirectory() + @"\runasadmin.txt"))
                        File.WriteAllText(Directory.GetCurrentDirectory() + @"\runasadmin.txt", "RUNASADMIN=1");
                }
                else
                {
                    try
                    {
                        // Deleting a missing file does not throw; other failures, such as a locked
                        // file, are only logged, and the getter keeps returning true while the
                        // file remains.
                        File.Delete(Directory.GetCurrentDirectory() + @"\runasadmin.txt");
                    }
                    catch
                    {
                        logger.Error(Directory.GetCurrentDirectory() + @"\runasadmin.txt konnte nicht gelöscht werden");
                    }
                }

                // Notifies and shows the save button on every assignment, even one matching the
                // current state, which is why setupView hides the button afterwards.
                OnPropertyChanged("RunAsAdmin");
                BtnSaveVisibility = Visibility.Visible;
            }
        }
        #endregion

        #region Commands
        public RelayCommand SettingsWindowLoadedCmd { get; set; }
        public RelayCommand SaveSettingsCmd { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Methode SettingsWindowLoaded
        /// </summary>
        /// <param name="obj"></param>
        public void settingsWindowLoaded(object obj)
        {
            logger.Info("****Settings****");
            setupView();
        }

        /// <summary>
        /// Methode SaveSettings
        /// </summary>
        /// <param name="obj"></param>
        private async void saveSettings(object obj)
        {
            ProgressDialogController pdc = await _dialogCoordinator.ShowProgressAsync(this, "Kassenverzeichnis prüfen", $"Bitte warten, das Verzeichnis {this._kassenverzeichnis} wird geprüft...");
            pdc.SetIndeterminate();
            // Directory.Exists on an unreachable UNC path can block for a long time, so the check
            // runs on a background task behind the indeterminate progress dialog, which is closed
            // before either outcome is shown.
            bool dirExists = await Task.Factory.StartNew(() => Directory.Exists(this._kassenverzeichnis));
            await pdc.CloseAsync();

            if (!dirExists)
            {
                await _dialogCoordinator.ShowMessageAsync(this, "Fehler bei 'Kassenverzeichnis prüfen'", $"Der Pfad \"{this.Kassenverzeichnis}\" ist nicht erreichbar");
                // Reverting to the path from the shared settings can make the setter show the
                // button again, so hiding it has to follow this line.
                this.Kassenverzeichnis = _settings.Freigabeverzeichnis;
                BtnSaveVisibility = Visibility.Hidden;
            }
            else
            {
                // Written before the restart attempt, so the file remains even when Restart throws
                // and only the warning dialog appears.
                File.WriteAllText(Directory.GetCurrentDirectory() + @"\kassenverzeichnis.txt", this._kassenverzeichnis);
                // Client neu starten
                try
                {
                    Funktionen.Restart();
                }
                catch
                {
                    await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", "X3000ControlCenter-Client konnte nicht neu gestartet werden");
                }
            }
        }

        /// <summary>
        /// Methode Commands
        /// </summary>
        private void setupCommand()
        {
            this.SettingsWindowLoadedCmd = new RelayCommand(this.settingsWindowLoaded);
            this.SaveSettingsCmd = new RelayCommand(this.saveSettings);
        }

        /// <summary>
        /// Methode View initialisieren.
        /// </summary>
        private void setupView()
        {
            LizenzName = _settings.Lizenzname;
            Kassenverzeichnis = _settings.Freigabeverzeichnis;
            // True only if the global flag is set and the first item whose name equals this
            // machine's name, ignoring case, is checked. No matching item gives false through
            // FirstOrDefault, and with duplicate names only the first one counts.
            WKCSetup = _settings.WKCSetup ? _settings.MachineItems.Where(s => s.Name.ToUpper() == Environment.MachineName.ToUpper()).Select(m => m.IsChecked).FirstOrDefault() : false;
            // Assigning true runs the RunAsAdmin setter, which leaves the existing file alone but
            // shows the save button.
            if (File.Exists(Directory.GetCurrentDirectory() + @"\runasadmin.txt") && new FileInfo(Directory.GetCurrentDirectory() + @"\runasadmin.txt").Length > 0)
                RunAsAdmin = true;

            // Must come last, because the Kassenverzeichnis and RunAsAdmin setters above can make
            // the button visible, while a freshly loaded view has nothing to save.
            BtnSaveVisibility = Visibility.Hidden;
        }
        #endregion
    }
}
