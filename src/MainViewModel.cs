/*
 * Drives the main window: on load it resolves the directory path in _kassenverzeichnis from a
 * local text file or a prompt, then waits for it or falls back to a local offline settings copy.
 * It loads the settings into the shared ConfigurationContainer.Instance, builds four menu pages,
 * runs command-line switches and starts a periodic timer. Switches from the first launch are
 * handled in MainWindow_Loaded, and switches from a later launch go through ProcessCommandLine,
 * which waits on _processCommandsIsBusy so two runs don't overlap. Blocking work runs on
 * Task.Factory.StartNew worker tasks while MahApps progress dialogs are shown, so the window keeps
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using X3000_ControlCenterCommon;
using X3000_ControlCenterFunction.Extensions;
using X3000ControlCenterClient.Functions;
using X3000ControlCenterClient.General;
using X3000ControlCenterClient.Model.Global;
using X3000ControlCenterClient.Timer;
using X3000ControlCenterClient.View;
using X3000ControlCenterClient.ViewModel;

namespace X3000ControlCenterClient
{

	/// <summary>
	/// Holds the state behind MainWindow: menu items, selected page, window state and title, and
	/// raises change notifications through MVVMBase.OnPropertyChanged.
	/// </summary>
	internal class MainViewModel : MVVMBase
    {
        /// <summary>
        /// Written into the controlcenter_&lt;MACHINE&gt;.txt file at the end of a -c cleanup run.
        /// </summary>
        private static readonly string APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Captured once when the type is initialised; the local files (kassenverzeichnis.txt, the
        /// offline settings copy, *.old files, temporary folders) are resolved against this value.
        /// </summary>
        private static readonly string WORKING_DIR = Directory.GetCurrentDirectory();
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ControlCenterLogger");
        private MainWindow _view;

        private string[] _commandLineArgs;
        private GlobalApplicationTimer _applicationTimer;

        /// <summary>
        /// Path read from kassenverzeichnis.txt or typed in by the user; X3000ControlCenter.xml is
        /// read from it and the version marker file is written into it.
        /// </summary>
        private string _kassenverzeichnis;

        private MahApps.Metro.Controls.Dialogs.IDialogCoordinator _dialogCoordinator;
        private ControlCenterSettings _settings;

        /// <summary>
        /// Value passed to the GlobalApplicationTimer constructor in MainWindow_Loaded.
        /// </summary>
        private static readonly int APP_TIMER_INTERVAL = 5000;
        /// <summary>
        /// True while processCommandLineArgs runs; ProcessCommandLine polls it once per second, so
        /// switches from a later launch wait for the current run to finish.
        /// </summary>
        private bool _processCommandsIsBusy;

        /// <summary>
        /// Raised after PropertyChanged on every assignment to HamburgerMenuSelectedIndex, even
        /// when the value is unchanged.
        /// </summary>
        public event EventHandler OnHamburgerMenuSelectionChanged;

        public MainViewModel(string[] commandLineArgs, MainWindow view)
        {
            _view = view;
            _commandLineArgs = commandLineArgs;

            _dialogCoordinator = MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance;
            HamburgerMenuIconItemCollection = new ObservableCollection<MahApps.Metro.Controls.HamburgerMenuIconItem>();

            Title = "X3000ControlCenter-Client";
        }

        public ObservableCollection<MahApps.Metro.Controls.HamburgerMenuIconItem> HamburgerMenuIconItemCollection { get; set; }

        private int _hamburgerMenuSelectedIndex;
        public int HamburgerMenuSelectedIndex
        {
            get { return _hamburgerMenuSelectedIndex; }
            set
            {
                // There is no equality check, so MainWindow_Loaded's assignments of -1 and then 0
                // each notify and raise OnHamburgerMenuSelectionChanged.
                _hamburgerMenuSelectedIndex = value;
                OnPropertyChanged(nameof(HamburgerMenuSelectedIndex));

                OnHamburgerMenuSelectionChanged?.Invoke(this, new EventArgs());
            }
        }
        
        private WindowState _currentWindowState;
        public WindowState CurrentWindowState
        {
            get { return _currentWindowState; }
            set
            {
                // While Settings.Fullscreen is on, a request for Normal becomes Maximized.
                // Minimized still passes through unchanged, which the -minimize switch relies on.
                if (ConfigurationContainer.Instance.Settings.Fullscreen && value == WindowState.Normal)
                    value = WindowState.Maximized;

                _currentWindowState = value;
                OnPropertyChanged(nameof(CurrentWindowState));
            }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                // Skips the notification when the text is unchanged, so the timer's connectivity
                // callback can assign the title on every change without firing extra
                // PropertyChanged events.
                if(_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// Picks the title from ConfigurationContainer.Instance.IsOffline; this is the same rule as
        /// the lambda subscribed to the timer in MainWindow_Loaded.
        /// </summary>
        private void applicationTimer_ConnectivityStatusChanged(object sender, EventArgs e)
        {
            Title = ConfigurationContainer.Instance.IsOffline ? "X3000ControlCenter-Client (OFFLINE)" : "X3000ControlCenter-Client";
        }

        /// <summary>
        /// Created in MainWindow_Loaded only after settings loaded without error. It stays null
        /// otherwise, which ProcessCommandLine checks before calling StopUpdatingView.
        /// </summary>
        private DashboardViewModel _dashboardVM;
        /// <summary>
        /// Online path. It reads X3000ControlCenter.xml from _kassenverzeichnis into the shared
        /// container, and shuts the app down on a read error. Otherwise it keeps or removes the
        /// local offline copy, depending on whether this PC is listed.
        /// </summary>
        private async void loadConfiguration()
        {
            // Reset so that the title logic and the rest of the app treat this run as online.
            ConfigurationContainer.Instance.IsOffline = false;
            ConfigurationContainer.Instance.Settings = new ControlCenterSettings(_kassenverzeichnis + "\\X3000ControlCenter.xml");
            ConfigurationContainer.Instance.Settings.Read();

            // Ist das Lesen der Einstellungen gescheitert?
            if (ConfigurationContainer.Instance.Settings.ErrorNumber != 0)
            {
                logger.Error(_kassenverzeichnis + "\\X3000ControlCenter.xml konnte nicht eingelesen werden | Message: " + ConfigurationContainer.Instance.Settings.ErrorMessage);
                await _dialogCoordinator.ShowMessageAsync(this,
                    "Fehler!",
                    "Einstellungen konnten nicht eingelesen werden. Bitte pr\u00fcfen Sie die Datei " + _kassenverzeichnis + "\\X3000ControlCenter.xml\nFehler: "
                    + ConfigurationContainer.Instance.Settings.ErrorMessage + "\nProgramm wird beendet!");
                // Shutdown runs only after the user closes the message; by then MainWindow_Loaded
                // has already returned early because ErrorNumber is non-zero.
                Application.Current.Shutdown();
                return;
            }

            _settings = ConfigurationContainer.Instance.Settings;

            try
            {
                // The offline copy is refreshed only when WKCSetup is on and this PC is a checked
                // entry in MachineItems, compared case-insensitively. Example: MachineName "pos01"
                // matches an item named "POS01" with IsChecked true. Otherwise any existing copy
                // is deleted, so a PC taken off the list loses its offline fallback.
                if (_settings.WKCSetup && _settings.MachineItems.Where(m => m.Name.ToUpper() == Environment.MachineName.ToUpper() && m.IsChecked).FirstOrDefault() != null)
                {
                    // Overwrite is true, so each online start replaces the previous copy with the
                    // current settings file.
                    File.Copy(_kassenverzeichnis + "\\X3000ControlCenter.xml", WORKING_DIR + "\\ControlCenterOfflineSettings.xml", true);
                }
                else if (File.Exists(WORKING_DIR + "\\ControlCenterOfflineSettings.xml"))
                {
                    File.Delete(WORKING_DIR + "\\ControlCenterOfflineSettings.xml");
                }
            }
            catch (Exception ex)
            {
                // A failure to copy or delete is only logged; startup continues with the settings
                // already loaded.
                logger.Error(ex, "Fehler beim Erstellen der Offline-Settings.");
            }
        }

        /// <summary>
        /// Offline path: reads the copy that loadConfiguration saved in WORKING_DIR and marks the
        /// container offline. On a read error it shuts down the same way as the online loader.
        /// </summary>
        private async void loadOfflineConfiguration()
        {
            ConfigurationContainer.Instance.IsOffline = true;
            ConfigurationContainer.Instance.Settings = new ControlCenterSettings(WORKING_DIR + "\\ControlCenterOfflineSettings.xml");
            ConfigurationContainer.Instance.Settings.Read();

            // Ist das Lesen der Einstellungen gescheitert?
            if(ConfigurationContainer.Instance.Settings.ErrorNumber != 0)
            {
                logger.Error(WORKING_DIR + "\\ControlCenterOfflineSettings.xml konnte nicht eingelesen werden | Message: " + ConfigurationContainer.Instance.Settings.ErrorMessage);
                await _dialogCoordinator.ShowMessageAsync(this, 
                    "Fehler!",
                    "Offline-Einstellungen konnten nicht eingelesen werden. Bitte pr\u00fcfen Sie die Datei " + WORKING_DIR + "\\ControlCenterOfflineSettings.xml\nFehler: " 
                    + ConfigurationContainer.Instance.Settings.ErrorMessage + "\nProgramm wird beendet!");
                Application.Current.Shutdown();
                return;
            }
            else
            {
                _settings = ConfigurationContainer.Instance.Settings;
            }
        }

        /// <summary>
        /// Runs each recognised switch in the order the arguments appear. Other arguments, such as
        /// version=... or -minimize, fall through the switch and do nothing here. Repeated switches
        /// run again, so "-s -s" starts the local apps twice.
        /// </summary>
        private async Task processCommandLineArgs(string[] commandLineArgs)
        {
            _processCommandsIsBusy = true;

            logger.Info("Command -Line-Args verarbeiten | Args: " + string.Join(" ", commandLineArgs));

            foreach (var arg in commandLineArgs)
            {
                // The match is case-insensitive: "-S" and "-s" both select the start case.
                switch (arg.ToLower())
                {
                    case "-c":
                        logger.Info("Parameter \"-c\": Starte Funktion cleanUp");
                        var previousVer = commandLineArgs.Where(c => c.StartsWith("version=")).FirstOrDefault()?.ToLower().Replace("version=", string.Empty) ?? "0.0.0.0";
                        logger.Info("Parameter \"-c\": Vorherige Version " + previousVer);
                        await cleanUpDirectory(previousVer);
                        logger.Info("Parameter \"-c\": Ende");
                        break;

                    case "-s":
                        logger.Info("Parameter \"-s\": Starte Funktion \"Alle Programme von diesem PC starten\"");
                        await startLokalModules();
                        logger.Info("Parameter \"-s\": Ende");
                        break;

                    case "-e":
                        logger.Info("Parameter \"-e\": Starte Funktion \"Alle Programme von diesem PC beenden\"");
                        await endLokalModules();
                        logger.Info("Parameter \"-e\": Ende");
                        break;

                    case "-restart":
                        logger.Info("Parameter \"-restart\": Starte Funktion \"Alle Programme beenden und PC neu starten\"");
                        await endLokalModules();
                        // Asks shutdown.exe to force-close programs and reboot after 5 seconds.
                        // Process.Start does not wait for it, so the application shutdown is
                        // requested right away.
                        System.Diagnostics.Process.Start("shutdown.exe", "/r /t 5 /f");
                        logger.Info("Parameter \"-restart\": Ende");
                        Application.Current.Shutdown();
                        break;
                }
            }

            _processCommandsIsBusy = false;
        }

        private async Task endLokalModules()
        {
            MahApps.Metro.Controls.Dialogs.ProgressDialogController dialogController = null;
            // Animations are turned off, so the dialog opens and closes without a transition
            // delay.
            MahApps.Metro.Controls.Dialogs.MetroDialogSettings settings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
            {
                AnimateHide = false,
                AnimateShow = false,
            };

            dialogController = await _dialogCoordinator.ShowProgressAsync(this, "PELRIVEX X3000 - Stop", "Bitte warten, es werden alle PELRIVEX X3000 Anwendungen von diesem PC beendet...", false, settings);
            dialogController.SetIndeterminate();

            // The blocking kill runs on a thread-pool task, so the indeterminate dialog keeps
            // rendering until it returns.
            await Task.Factory.StartNew(() => 
            {
                X3000_ControlCenterFunction.X3000.KillAllProcesses();
            });

            await dialogController.CloseAsync();
        }

        /// <summary>
        /// Starts, for this PC only, each active custom app whose HostName matches MachineName, one
        /// after another. It then starts the modules whose MachineName matches, all under one
        /// shared progress dialog.
        /// </summary>
        private async Task startLokalModules()
        {
            MahApps.Metro.Controls.Dialogs.ProgressDialogController dialogController = null;

            var settings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
            {
                AnimateHide = false,
                AnimateShow = false,
            };

            dialogController = await _dialogCoordinator.ShowProgressAsync(this, 
                "PELRIVEX X3000 - Start", 
                "Bitte warten, es werden in K\u00fcrze alle PELRIVEX X3000 Anwendungen von diesem PC gestartet!", 
                false, 
                settings);

            dialogController.SetIndeterminate();

            try
            {
                logger.Info("Warte " + _settings.DelayStartMs + "ms bis zum Start der Programme");
                // DelayStartMs is converted to int and slept on a worker task. A conversion or
                // sleep failure is caught below and only logged, and the start goes on without the
                // delay.
                await Task.Factory.StartNew(() => Thread.Sleep(Convert.ToInt32(_settings.DelayStartMs)));
            }
            catch
            {
                logger.Error("Startverz\u00f6gerung konnte nicht abgewartet werden");
            }

            // The HostName comparison is case-insensitive, and a null HostName never matches. The
            // new list is a snapshot taken before the loop starts.
            var customAppListToStart = new List<CustomAppDetailsItem>(_settings.CustomAppItems.Where(app => (app.HostName?.ToLower() == Environment.MachineName.ToLower() && app.IsActive)));
            foreach (var customApp in customAppListToStart)
            {
                if(!customApp.IsActive)
                    continue;

                // StartNew with an async lambda returns a Task<Task>; Unwrap lets the await wait
                // until customApp.Start() has finished, before the next app and the modules start.
                // The dialog is updated from a worker thread.
                await Task.Factory.StartNew(async () => 
            {
                dialogController.SetIndeterminate();
                    dialogController.SetMessage("Starte " + customApp.Type.ToString() + "\u000aName: " + customApp.Name);

                    try
                    {
                        await customApp.Start();
                    }
                    catch(Exception ex)
                    {
                        logger.Error(ex, "Fehler bei Start " + customApp.Name);
                        // A failed app is logged and its error is shown in the dialog; the loop
                        // then moves on to the next app.
                        dialogController.SetMessage("Starte " + customApp.Type.ToString() + "\u000aName: " + customApp.Name + "\u000aFehler beim Start: " + ex.Message);
                    }
                }).Unwrap();
            }

            // Modules are started only when module items exist and the settings' Kassenverzeichnis
            // is non-empty.
            if(_settings.ModulItems.Count > 0 && !string.IsNullOrEmpty(_settings.Kassenverzeichnis))
            {
                try
                {
                    // A null MachineName is treated as empty, so such modules never match this
                    // PC's name.
                    var machineModulesToStart = new List<ModulModel>(_settings.ModulItems.Where(m => (m.MachineName ?? "").ToLower() == Environment.MachineName.ToLower()));
                    // StartAll gets the open dialog to report into, DelayMs converted to int, the
                    // filtered modules and Freigabeverzeichnis from settings.
                    await Common.StartAll(dialogController, Convert.ToInt32(_settings.DelayMs), machineModulesToStart, _settings.Freigabeverzeichnis);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Fehler bei STARTALL");
                    // A failure shows a warning and then still falls through to closing the
                    // progress dialog.
                    await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", "Programme konnten nicht gestartet werden");
                }
            }

            await dialogController.CloseAsync();
        }

        /// <summary>
        /// Handles -c: removes update leftovers, calls Funktionen.PostUpdate with the previous
        /// version, then writes APP_VERSION into controlcenter_&lt;MACHINE&gt;.txt under
        /// _kassenverzeichnis, all while a progress dialog is shown.
        /// </summary>
        private async Task cleanUpDirectory(string oldVersion)
        {
            var dialogController = await _dialogCoordinator.ShowProgressAsync(this, 
                "X3000ControlCenter - Update", 
                "Bitte warten, X3000ControlCenter-Server wird vorbereitet", 
                false, 
                new MahApps.Metro.Controls.Dialogs.MetroDialogSettings() { AnimateHide = false, AnimateShow = false });

            dialogController.SetIndeterminate();

            // Unwrap lets the await wait until clean() has finished its retries, PostUpdate has run
            // and any error dialog has been closed.
            await Task.Factory.StartNew(async () => 
            {
                try
                {
                    await clean();
                    X3000ControlCenterClient.Functions.Funktionen.PostUpdate(oldVersion);
                }
                catch (Exception ex)
                {
                    // An error from clean or PostUpdate is shown to the user but does not stop the
                    // version file from being written.
                    await _dialogCoordinator.ShowMessageAsync(this,
                        "Fehler bei 'X3000ControlCenter - Update'",
                        "Post-Update Aktivit\u00e4ten konnten nicht abgeschlossen werden" + Environment.NewLine + "Fehler: " + ex.Message);
                }
            }).Unwrap();
            
            // Write to Shared-Directory
            try
            {
                // The machine name is upper-cased, so each PC always writes to the same file name.
                // WriteAllText replaces any earlier content.
                File.WriteAllText(_kassenverzeichnis + "\\controlcenter_" + Environment.MachineName.ToUpper() + ".txt", APP_VERSION);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "controlcenter_" + Environment.MachineName.ToUpper() + ".txt konnte nicht geschrieben werden | Pfad: " + _kassenverzeichnis);
            }

            await dialogController.CloseAsync();
        }

        /// <summary>
        /// Removes update leftovers from WORKING_DIR: the *.old files with retries, then the
        /// download zip and both temporary folders, ignoring errors on those.
        /// </summary>
        private async Task clean()
        {
            var dirFiles = Directory.GetFiles(WORKING_DIR, "*.old");
            foreach (var file in dirFiles)
            {
                // Each file gets up to 5 delete attempts with 100 ms pauses, so a locked file has
                // about half a second to be released. After the fifth failure the file is left in
                // place.
                for (int attempts = 0; attempts < 5; attempts++)
                {
                    try
                    {
                        File.Delete(file);
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, file + " konnte nicht gel\u00f6scht werden");
                    }

                    // Reached only after a failed delete, because a successful delete breaks out
                    // of the loop first.
                    await Task.Factory.StartNew(() => Thread.Sleep(100));
                }
            }


            // Alle Downloaddateien löschen
            if (File.Exists(WORKING_DIR + "\\X3000CCC.zip"))
            {
                // Errors are ignored; a locked zip stays until a later -c run.
                try { File.Delete(WORKING_DIR + "\\X3000CCC.zip"); }
                catch { }
            }

            // Alle Temporäre Applikationsordner entfernen
            if (Directory.Exists(WORKING_DIR + "\\tmp"))
            {
                // Recursive delete; the folder names with and without a leading dot are handled
                // the same way.
                try { Directory.Delete(WORKING_DIR + "\\tmp", true); }
                catch { }
            }

            if (Directory.Exists(WORKING_DIR + "\\.tmp"))
            {
                try { Directory.Delete(WORKING_DIR + "\\.tmp", true); }
                catch { }
            }

        }

        /// <summary>
        /// Startup sequence: check _kassenverzeichnis up to 3 times, load online or offline
        /// settings, build the menu, run the first launch's switches, start the timer and apply
        /// -minimize. Selecting index 0 comes last, so the dashboard is shown only after everything
        /// is set up.
        /// </summary>
        internal async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // -1 selects no page while the menu is still empty.
            HamburgerMenuSelectedIndex = -1;

            int attempts = 0;
            bool isOffline = false;
            // A check returns false only when the directory is unreachable and an offline copy
            // exists; each such failure shows a 3-second wait dialog before the next try. After 3
            // failures isOffline stays true and the offline copy is used.
            while (attempts < 3)
            {
                if (await this.getKassenverzeichnis())
                {
                    isOffline = false;
                    break;
                }

                isOffline = true;
                var metroDialogSettings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
                {
                    AnimateShow = false,
                    AnimateHide = false
                };

                var pdg = await _dialogCoordinator.ShowProgressAsync(this,
                    "Kassenverzeichnis pr\u00fcfen",
                    "Bitte warten, Programmstart wird vorbereitet...",
                    false,
                    metroDialogSettings);

                pdg.SetIndeterminate();

                await Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(3000);
                });

                await pdg.CloseAsync();

                attempts++;
            }


            if (!isOffline)
            {
                // Both loaders are async void and not awaited. On a read error they set
                // ConfigurationContainer.Instance.Settings before showing the error dialog and
                // shutting down, so the check after this block stops building the client.
                loadConfiguration();
            }
            else
            {
                Title = "X3000ControlCenter-Client (OFFLINE)";
                loadOfflineConfiguration();
            }

            if (ConfigurationContainer.Instance.Settings.ErrorNumber != 0)
                return;

            // Kept in a field because the timer's OnConfigurationChanged and the -minimize
            // handling call into it; the other pages' view models are not kept.
            _dashboardVM = new DashboardViewModel(MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance);

            // Pages are inserted at fixed indexes 0 to 3, and each Tag holds its view with the
            // view model already set. Index 0, the dashboard, is the page selected at the end.
            HamburgerMenuIconItemCollection.Insert(0, new MahApps.Metro.Controls.HamburgerMenuIconItem
            {
                Label = "Dashboard",
                Icon = new MahApps.Metro.IconPacks.PackIconMaterial { Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Home },
                Tag = new DashboardView() { DataContext = this._dashboardVM }
            });

            HamburgerMenuIconItemCollection.Insert(1, new MahApps.Metro.Controls.HamburgerMenuIconItem
            {
                Label = "Extras",
                Icon = new MahApps.Metro.IconPacks.PackIconMaterial { Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Rocket },
                Tag = new ExtrasView() { DataContext = new ExtrasViewModel(MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance) },
            });

            HamburgerMenuIconItemCollection.Insert(2, new MahApps.Metro.Controls.HamburgerMenuIconItem
            {
                Label = "Einstellungen",
                Icon = new MahApps.Metro.IconPacks.PackIconMaterial { Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Cog },
                Tag = new SettingsView() { DataContext = new SettingsViewModel(MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance) }
            });

            HamburgerMenuIconItemCollection.Insert(3, new MahApps.Metro.Controls.HamburgerMenuIconItem
            {
                Label = "Information",
                Icon = new MahApps.Metro.IconPacks.PackIconMaterial { Kind = MahApps.Metro.IconPacks.PackIconMaterialKind.Information },
                Tag = new AboutView() { DataContext = new AboutViewModel(MahApps.Metro.Controls.Dialogs.DialogCoordinator.Instance) }
            });

            // Maximizes at start when Fullscreen is set; from then on the CurrentWindowState
            // setter also turns any Normal request into Maximized.
            if(ConfigurationContainer.Instance.Settings.Fullscreen)
            {
                this.CurrentWindowState = WindowState.Maximized;
            }

            // Runs before the timer is created, so a -restart here can request shutdown before any
            // timer work starts.
            await this.processCommandLineArgs(_commandLineArgs);

            // Start GlobalApplicationTimer
            _applicationTimer = new GlobalApplicationTimer(APP_TIMER_INTERVAL);
            // The timer calls into the dashboard when the configuration changes and recomputes the
            // title from IsOffline when connectivity changes.
            _applicationTimer.OnConfigurationChanged += _dashboardVM.refreshView;
            _applicationTimer.ConnectivityStatusChanged += (timerSender, timerArgs) =>
            {
                Title = ConfigurationContainer.Instance.IsOffline ? "X3000ControlCenter-Client (OFFLINE)" : "X3000ControlCenter-Client";
            };

            _applicationTimer.Start();

            // Uses Contains on the lower-cased argument, so any argument containing "-minimize",
            // in any case, matches. The dashboard also stops updating its view.
            if (_commandLineArgs.Any(arg => arg.ToLower().Contains("-minimize")))
            {
                this.CurrentWindowState = WindowState.Minimized;
                _dashboardVM.StopUpdatingView();
            }

            HamburgerMenuSelectedIndex = 0;
        }

        /// <summary>
        /// The null check covers a window closed before MainWindow_Loaded created the timer, for
        /// example after a settings read error.
        /// </summary>
        internal void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if(_applicationTimer != null)
                _applicationTimer.Stop();
        }

        /// <summary>
        /// Handles the arguments of a later launch. It polls once per second until a running
        /// processCommandLineArgs finishes, then runs the new switches and applies -minimize the
        /// same way as at startup.
        /// </summary>
        internal async void ProcessCommandLine(object sender, SecondInstanceStartedEventArgs e)
        {
            while (this._processCommandsIsBusy)
            {
                await Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(1000);
                });
            }

            await this.processCommandLineArgs(e.Args);

            if (e.Args.Any(arg => arg.ToLower().Contains("-minimize")))
            {
                this.CurrentWindowState = WindowState.Minimized;

                // Null when startup stopped before the dashboard was created, such as after a
                // settings read error.
                if (_dashboardVM != null)
                    _dashboardVM.StopUpdatingView();
            }
        }

        /// <summary>
        /// Returns true once _kassenverzeichnis is reachable, and false when it is unreachable but
        /// an offline settings copy exists. Otherwise it polls every 2.5 s until the directory
        /// appears; cancelling the dialog shuts the app down.
        /// </summary>
        private async Task<bool> getKassenverzeichnis()
        {
            // Without kassenverzeichnis.txt, the user is prompted until a non-empty path is
            // entered, and the answer is saved for the next start. With the file present, its
            // content is used exactly as read.
            if (!File.Exists(WORKING_DIR + "\\kassenverzeichnis.txt"))
            {
                var sets = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
                {
                    NegativeButtonText = "Abbrechen",
                    DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative,
                };

                while (string.IsNullOrEmpty(_kassenverzeichnis))
                {
                    _kassenverzeichnis = await _dialogCoordinator.ShowInputAsync(this,
                        "Kassenverzeichnis unbekannt",
                        "Bitte UNC-Pfad zum Kassenverzeichnis eintragen:",
                        sets);
                }

                File.WriteAllText(Directory.GetCurrentDirectory() + "\\kassenverzeichnis.txt", _kassenverzeichnis);
            }
            else
            {
                _kassenverzeichnis = File.ReadAllText(WORKING_DIR + "\\kassenverzeichnis.txt");
            }

            var settings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings()
            {
                AnimateShow = false,
                AnimateHide = false,
            };

            var controller = await _dialogCoordinator.ShowProgressAsync(this, "Kassenverzeichnis pr\u00fcfen", "Bitte warten, das Verzeichnis " + _kassenverzeichnis + " wird gepr\u00fcft...", false, settings);
            controller.SetIndeterminate();

            // Directory.Exists on a network path can block, so it runs on a worker task while the
            // dialog is shown.
            var directoryExists = await Task.Factory.StartNew(() => 
            {
                return Directory.Exists(_kassenverzeichnis);
            });

            if (directoryExists)
            {
                await controller.CloseAsync();
                return true;
            }

            // An unreachable directory with an existing offline copy returns false at once, so
            // MainWindow_Loaded retries and then falls back to offline mode.
            if(File.Exists(WORKING_DIR + "\\ControlCenterOfflineSettings.xml"))
            {
                await controller.CloseAsync();
                return false;
            }

            await controller.CloseAsync();

            // The second dialog can be cancelled; its button, labelled BEENDEN, raises Canceled,
            // which logs a warning and shuts the app down.
            settings.NegativeButtonText = "BEENDEN";
            controller = await _dialogCoordinator.ShowProgressAsync(this, "Kassenverzeichnis pr\u00fcfen", "Bitte warten, das Verzeichnis " + _kassenverzeichnis + " ist noch nicht erreichbar...", true, settings);
            controller.SetIndeterminate();
            controller.Canceled += (c, e) =>
            {
                logger.Warn("Kassenverzeichnis nicht erreichbar | Pfad: " + _kassenverzeichnis);
                Application.Current.Shutdown();
            };

            directoryExists = await Task.Factory.StartNew(() =>
            {
                return Directory.Exists(_kassenverzeichnis);
            });

            // There is no attempt limit: the loop exits only when Directory.Exists returns true,
            // and the cancel handler's shutdown is the other way out.
            while (!directoryExists)
            {
                await Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(2500);
                });

                directoryExists = await Task.Factory.StartNew(() =>
                {
                    return Directory.Exists(_kassenverzeichnis);
                });
            }

            await controller.CloseAsync();
            return true;
        }
    }
}
