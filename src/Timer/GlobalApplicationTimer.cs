/*
 * Runs a periodic background cycle on the WPF dispatcher that watches a shared network directory
 * and carries out work requested there through trigger files: client update, PSQL DLL
 * registration, WKC setup, starting modules and custom apps, and shutdown. The constructor reads
 * the settings, creates a per-machine lock file in the share and builds the timer; Start must then
 * be called for anything to run. Each tick stops the timer, probes the share on worker threads,
 * sets the global offline flag, collects the pending tasks into an ApplicationTasks object and
 * runs them in a fixed order before restarting the timer. Long-running steps restore the main
 * window, show a MahApps progress dialog and minimize the window again afterwards.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using X3000ControlCenterClient.Functions;
using X3000ControlCenterClient.General;
using X3000ControlCenterClient.Model;
using X3000ControlCenterClient.Model.Global;
using X3000_ControlCenterCommon;
using X3000_ControlCenterFunction;
using X3000_ControlCenterFunction.Extensions;
using X3000_ControlCenterUpdate;

namespace X3000ControlCenterClient.Timer
{
    /// <summary>
    /// Only one cycle is in progress at a time, because each tick stops the timer until its work is
    /// finished.
    /// </summary>
    public class GlobalApplicationTimer
    {
        /// <summary>
        /// The running assembly's version; performUpdate writes it to the machine's version file
        /// and passes it to the restarted process.
        /// </summary>
        private static readonly string APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private ControlCenterSettings _settings;
        /// <summary>
        /// Stays open while the timer runs so the lock file exists in the share for this machine;
        /// it is closed in Stop and before createLocking opens it again.
        /// </summary>
        private StreamWriter _prStartFile;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the tick handler may touch windows
        /// and dialogs directly.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _globalApplicationTimer;
        private ConfigurationFileWatcher _configurationFileWatcher;
        /// <summary>
        /// Set when the type is first used, so the class must not be touched before the
        /// application's main window exists and is a MetroWindow, or every dialog call fails on a
        /// null reference.
        /// </summary>
        private static MetroWindow metroWindow = Application.Current.MainWindow as MetroWindow;
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ControlCenterLogger");

        /// <summary>
        /// Forwarded from the ConfigurationFileWatcher with this timer as the sender.
        /// </summary>
        public event EventHandler OnConfigurationChanged;
        /// <summary>
        /// Raised on every tick once the share has been probed, whether it was reachable or not,
        /// not only when the state changes.
        /// </summary>
        public event EventHandler ConnectivityStatusChanged;

        /// <summary>
        /// Init Application Tasks
        /// </summary>
        public GlobalApplicationTimer(int tickingIntervall)
        {
            _settings = ConfigurationContainer.Instance.Settings;

            // The lock file is created before the timer exists, so it is present in the share as
            // soon as the client is up.
            createLocking();

            _globalApplicationTimer = new System.Windows.Threading.DispatcherTimer();
            _globalApplicationTimer.Tick += new EventHandler(globalApplicationTimer_Tick);
            // The interval is given in milliseconds, so 5000 yields a tick every 5 seconds.
            _globalApplicationTimer.Interval = new TimeSpan(0, 0, 0, 0, tickingIntervall);

            // While offline the watcher is skipped here; the first tick that reaches the share
            // creates it instead.
            if (ConfigurationContainer.Instance.IsOffline == false)
            {
                initFileWatcher();
            }

        }

        /// <summary>
        /// Start Hintergrundprocess
        /// </summary>
        public void Start()
        {
            _globalApplicationTimer.Start();
            logger.Info($"Application Timer gestartet, Intervall: {_globalApplicationTimer.Interval.TotalSeconds.ToString()}s");
        }

        /// <summary>
        /// Stop Hintergrundprocess
        /// </summary>
        public void Stop()
        {
            _globalApplicationTimer.Stop();
            logger.Info($"Application Timer gestoppt");

            // The writer is null only if createLocking never succeeded.
            if (_prStartFile != null)
            {
                _prStartFile.Close();
            }
        }

        /// <summary>
        /// Opens the writer with append set to false, so an existing lock file is truncated rather
        /// than extended. Failures such as a missing share are logged and leave the old writer in
        /// place, so the constructor never throws from here.
        /// </summary>
        private void createLocking()
        {
            try
            {
                if (_prStartFile != null)
                {
                    _prStartFile.Close();
                }

                // Example: machine name pc01 gives the file
                // PRSTARTX3000CONTROLCENTERCLIENTPC01.lock in the share directory.
                _prStartFile = new StreamWriter(_settings.Freigabeverzeichnis + @"\PRSTARTX3000CONTROLCENTERCLIENT" + Environment.MachineName.ToUpper() + ".lock", false, Encoding.GetEncoding(1252));
            }
            catch
            {
                logger.Error($"LockFile PRSTARTX3000CONTROLCENTERCLIENT{Environment.MachineName.ToUpper()}.lock kann im Verzeichnis {_settings.Freigabeverzeichnis} nicht angelegt werden");
            }
        }

        private void initFileWatcher()
        {
            _configurationFileWatcher = new ConfigurationFileWatcher();
            // Wraps the watcher's event so subscribers see this timer as the sender and never need
            // a reference to the watcher.
            _configurationFileWatcher.OnConfigurationChanged += (c, e) => OnConfigurationChanged?.Invoke(this, new EventArgs());
            // Loads the configuration once right away instead of waiting for the first file
            // change.
            _configurationFileWatcher.Reload();
        }

        /// <summary>
        /// The handler is async void, so the Tick call returns at its first await; stopping the
        /// timer first keeps another tick from starting while this one still awaits network checks
        /// or dialogs.
        /// </summary>
        private async void globalApplicationTimer_Tick(object sender, EventArgs e)
        {
            _globalApplicationTimer.Stop();

            // Every share probe runs on a worker thread so a slow or missing network path does not
            // freeze the dispatcher.
            if (await Task.Factory.StartNew(() => NetworkDirectory.Exists(_settings.Freigabeverzeichnis)) == false)
            {
                // The client counts as offline only when the current machine is listed in
                // MachineItems and checked; if it is not listed, a missing share leaves IsOffline
                // false.
                ConfigurationContainer.Instance.IsOffline = _settings.MachineItems.Where(m => m.Name.ToUpper() == Environment.MachineName.ToUpper() && m.IsChecked == true).FirstOrDefault() != null;

                // The timer is restarted before returning so the share is probed again on the next
                // interval.
                _globalApplicationTimer.Start();
                ConnectivityStatusChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            else
            {
                ConfigurationContainer.Instance.IsOffline = false;
            }

            // Covers a client that started offline and so skipped the watcher in the constructor.
            if (_configurationFileWatcher == null)
            {
                initFileWatcher();
            }

            // Fires only after IsOffline has been updated, so listeners read the new value.
            ConnectivityStatusChanged?.Invoke(this, EventArgs.Empty);

            // Recreates the lock file if it vanished from the share, for example after the share
            // was unreachable.
            if (await Task.Factory.StartNew(() => NetworkFile.Exists(_settings.Freigabeverzeichnis + @"\PRSTARTX3000CONTROLCENTERCLIENT" + Environment.MachineName.ToUpper() + ".lock")) == false)
            {
                createLocking();
            }

            // Blocks the cycle in showUpdateMessage until update.lock is gone, so no modules are
            // started while an update of the share is running.
            if (await Task.Factory.StartNew(() => NetworkFile.Exists(_settings.Freigabeverzeichnis + @"\update.lock")) == true)
            {
                await showUpdateMessage();
            }

            // Collecting also deletes the consumed trigger files, so each request is acted on
            // once.
            ApplicationTasks applicationTasks = collectApplicationTasks();

            // WKC setup runs first because the later starts depend on it; a failed setup clears
            // both the start-all flag and the single-module list.
            if (applicationTasks.IsWKCSetupRequired == true)
            {
                if (await performWKCSetup() == false)
                {
                    applicationTasks.IsStartAllRequested = false;
                    applicationTasks.StartableModules.Clear();
                }
            }

            if (applicationTasks.IsPSQLRegistrationRequired == true)
            {
                await performRegisterPSQL();
            }

            if (applicationTasks.IsStartAllRequested == true)
            {
                await performMELZERX3000StartAll();
            }

            // Modules are started one after another with the synchronous performMELZERX3000Start;
            // a failing module is logged and the loop goes on.
            if (applicationTasks.StartableModules.Any())
            {
                foreach (ModulModel modul in applicationTasks.StartableModules)
                {
                    performMELZERX3000Start(modul);
                }
            }

            // The update check comes after all starts, so requested modules are launched before a
            // possible restart of the client.
            if (applicationTasks.IsUpdateAvailable == true)
            {
                await performUpdate();
            }
            
            // Shutdown is requested from the application; the timer is still restarted below.
            if (applicationTasks.IsShutdownRequired == true)
            {
                performShutdown();
            }

            _globalApplicationTimer.Start();
        }

        /// <summary>
        /// Keeps a progress dialog open while update.lock exists, checking every 5 seconds. The
        /// file is also deleted here on each pass, with failures ignored, so the loop ends once the
        /// file is removed here or elsewhere.
        /// </summary>
        private async Task showUpdateMessage()
        {
            try
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.WindowState = WindowState.Normal;

                ProgressDialogController controller = await metroWindow.ShowProgressAsync("PELRIVEX X3000 - Update", "Bitte warten, es wird ein Update für PELRIVEX X3000 durchgeführt\nFalls diese Meldung unerwartet erscheint kontaktieren Sie bitte Ihren Händler!", false, null);
                controller.SetIndeterminate();

                try
                {
                    while (File.Exists($@"{_settings.Freigabeverzeichnis}\update.lock"))
                    {
                        // The wait runs on a worker thread so the dispatcher stays free and the
                        // dialog keeps rendering.
                        await Task.Factory.StartNew(() => Thread.Sleep(5000));

                        try
                        {
                            File.Delete($@"{_settings.Freigabeverzeichnis}\update.lock");
                        }
                        catch { }
                    }
                }
                finally
                {
                    // The dialog is closed even when the loop throws, so it cannot stay open over
                    // the window.
                    await controller.CloseAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unerwarteter Fehler beim Anzeigen des Update-Hinweis");
            }
            finally
            {
                // The window is minimized again even after an error, matching every other dialog
                // path in this class.
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Turns the trigger files in the share directory into one ApplicationTasks object. Any
        /// exception is logged and yields an empty object, so the tick then does nothing for this
        /// cycle.
        /// </summary>
        private ApplicationTasks collectApplicationTasks()
        {
            try
            {
                ApplicationTasks applicationTasks = new ApplicationTasks();

                /*-------- Update --------*/
                if (File.Exists($@"{_settings.Freigabeverzeichnis}\controlcenter_{Environment.MachineName.ToUpper()}.txt") == false)
                {
                    // The version file is missing, so an update is requested; performUpdate writes
                    // this file before updating, so the request is not repeated on every tick.
                    applicationTasks.IsUpdateAvailable = true;
                }


                /*-------- Shutdown --------*/
                if (File.Exists($@"{_settings.Freigabeverzeichnis}\endCCC.bew") == true && new FileInfo($@"{_settings.Freigabeverzeichnis}\endCCC.bew").Length > 0)
                {
                    // endCCC.bew must exist and be non-empty; it is not deleted, so it keeps
                    // requesting shutdown as long as it stays in place.
                    applicationTasks.IsShutdownRequired = true;
                }


                /*-------- PSQL Registration --------*/
                if (File.Exists($@"{_settings.Freigabeverzeichnis}\registerpsqldlls_{Environment.MachineName.ToUpper()}.txt") == true)
                {
                    // The trigger is deleted right away so the registration runs only once.
                    applicationTasks.IsPSQLRegistrationRequired = true;
                    File.Delete($@"{_settings.Freigabeverzeichnis}\registerpsqldlls_{Environment.MachineName.ToUpper()}.txt");
                }


                /*-------- WKC-Setup --------*/
                if (File.Exists($@"{_settings.Freigabeverzeichnis}\wkcsetup_{Environment.MachineName.ToUpper()}.txt") == true)
                {
                    // Deleted at once like the PSQL trigger, so a failed setup is not retried
                    // without a new trigger file.
                    applicationTasks.IsWKCSetupRequired = true;
                    File.Delete($@"{_settings.Freigabeverzeichnis}\wkcsetup_{Environment.MachineName.ToUpper()}.txt");
                }


                /*-------- StartAll --------*/
                if (File.Exists($@"{_settings.Freigabeverzeichnis}\startall_{Environment.MachineName}.bew") == true && new FileInfo($@"{_settings.Freigabeverzeichnis}\startall_{Environment.MachineName}.bew").Length > 0)
                {
                    // An empty startall file is ignored and left in place.
                    applicationTasks.IsStartAllRequested = true;
                    File.Delete($@"{_settings.Freigabeverzeichnis}\startall_{Environment.MachineName.ToUpper()}.bew");
                }

                /*-------- Start --------*/
                foreach (string triggerFile in Directory.GetFiles(_settings.Freigabeverzeichnis, @"start???.bew"))
                {
                    // Example: the file start001.bew has the name start001.bew.
                    string fileName = new FileInfo(triggerFile).Name;

                    string wsnr = "";
                    // Example: start001.bew becomes start001, length 8, so wsnr is 001; a file
                    // named start.bew leaves wsnr empty.
                    if (fileName.Replace(".bew", string.Empty).Length > 5)
                    {
                        wsnr = fileName.Substring(5, 3);
                    }

                    // The file content names the module type; line breaks are removed before it is
                    // compared with ModulTyp.ToString().
                    string type = File.ReadAllText(triggerFile)
                                        .Replace("\r\n", string.Empty);

                    // A module matches when its WsNr (null counts as empty), its type and its
                    // machine name (compared case-insensitively) all fit; only the first match is
                    // taken.
                    ModulModel currentModul = _settings.ModulItems.Where(m => (m.WsNr ?? "") == wsnr
                                                                    && m.ModulTyp.ToString() == type
                                                                    && m.MachineName?.ToLower() == Environment.MachineName.ToLower()
                                                              ).FirstOrDefault();

                    // Unmatched trigger files are left in the share and read again on every tick.
                    if (currentModul != null)
                    {
                        // With start-all requested, the module is not added, because StartAll
                        // starts this machine's modules anyway; its trigger is still deleted.
                        if (!applicationTasks.IsStartAllRequested)
                        {
                            applicationTasks.StartableModules.Add(currentModul);
                        }

                        /*-------- File Manipulation --------*/
                        File.Delete(triggerFile);
                    }
                }


                return applicationTasks;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unerwarteter Fehler beim Erstellen der Application Tasks");
                // The empty object has no flags set and no modules, so the tick only restarts the
                // timer.
                return new ApplicationTasks();
            }
        }

        private bool networkFreigabeverzeichnisExists() => NetworkDirectory.Exists(_settings.Freigabeverzeichnis);

        private bool lockFileExists() => NetworkDirectory.Exists($@"{_settings.Freigabeverzeichnis}\PRSTARTX3000CONTROLCENTERCLIENT{Environment.MachineName.ToUpper()}.lock");

        private bool updateLockFileExists() => NetworkFile.Exists($@"{_settings.Freigabeverzeichnis}\update.lock");

        private bool runClientWKCSetup() => X3000.ClientWKCSetup(_settings.Freigabeverzeichnis);

        /// <summary>
        /// Runs WKC setup behind a progress dialog and returns true only on success. A
        /// wkcsetup_client.bat in the share takes precedence over X3000.ClientWKCSetup; a false
        /// result makes the tick drop all start requests.
        /// </summary>
        private async Task<bool> performWKCSetup()
        {
            bool wkcSetupResult = false;

            try
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.WindowState = WindowState.Normal;

                logger.Info("WKCSetup wird gestartet");

                ProgressDialogController controller = await metroWindow.ShowProgressAsync("WKC-SETUP", "Bitte warten, WKC-Setup wird ausgeführt...\nDieser Vorgang kann bis zu 5min dauern!", false, null);
                controller.SetIndeterminate();

                /* WKCSetup */
                try
                {
                    // The batch file wins when it exists; the library call is used only when there
                    // is no batch file.
                    if (File.Exists($@"{_settings.Freigabeverzeichnis}\wkcsetup_client.bat") == true)
                    {
                        await Task.Factory.StartNew(() =>
                        {
                            // Success means Run returned 0; any other value leaves the result
                            // false.
                            if (new BatFile($@"{_settings.Freigabeverzeichnis}\wkcsetup_client.bat").Run() == 0)
                            {
                                wkcSetupResult = true;
                            }
                        });
                    }
                    else
                    {
                        wkcSetupResult = await Task.Factory.StartNew(() => X3000.ClientWKCSetup(_settings.Freigabeverzeichnis));
                    }

                    // On failure the user is told to check the log and run the batch manually
                    // before the dialog closes.
                    if (wkcSetupResult == true)
                    {
                        logger.Info("WKCSetup wurde erfolgreich ausgeführt");
                    }
                    else
                    {
                        logger.Error("WKC-Setup wurde nicht vollständig ausgeführt");
                        await metroWindow.ShowMessageAsync("Fehler!", $"WKC-Setup wurde nicht vollständig ausgeführt\nLogbuch prüfen und wkcsetup.bat manuell starten!");
                    }
                }
                finally
                {
                    await controller.CloseAsync();
                }

                return wkcSetupResult;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unerwarteter Fehler bei WKCSetup");
                // An exception counts as a failed setup, so the tick also cancels starts in that
                // case.
                return false;
            }
            finally
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Registers the PSQL DLLs through X3000.RegisterPsqlDLL when the process runs as
        /// administrator; otherwise, or on a false result, a message dialog reports the failure.
        /// </summary>
        private async Task performRegisterPSQL()
        {
            try
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.WindowState = WindowState.Normal;

                // Without admin rights nothing is registered; the trigger file was already deleted
                // while collecting, so the request is dropped.
                if (ControlCenter.IsAdministrator())
                {
                    /* PSQL's registrieren */
                    logger.Info("PSQL DLLs werden registriert");

                    File.Delete($@"{_settings.Freigabeverzeichnis}\registerpsqldlls_{Environment.MachineName.ToUpper()}.txt");

                    bool psqlDllResult = false;

                    if (ControlCenter.IsAdministrator())
                    {
                        // Runs on a worker thread so the dispatcher stays responsive during
                        // registration.
                        psqlDllResult = await Task.Factory.StartNew(() => X3000.RegisterPsqlDLL(_settings.Freigabeverzeichnis));
                    }
                    else
                    {
                        logger.Error("PSQL DLL's können nur mit Administratorenrechten registriert werden");
                    }

                    if (psqlDllResult != true)
                    {
                        await metroWindow.ShowMessageAsync("Fehler!", $"PSQL DLL's konnten nicht erfolgreich registriert werden!");
                    }
                }
                else
                {
                    await metroWindow.ShowMessageAsync("Fehler!", $"PSQL DLL's konnten nicht erfolgreich registriert werden, da X3000ControlCenter-Client nicht als Administrator gestartet ist");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unerwarteter Fehler beim Registrieren der PSQL DLL's");
            }
            finally
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Starts every active custom app for this machine one by one and then hands this machine's
        /// modules to Common.StartAll, all under one progress dialog. Errors are logged per app and
        /// for StartAll, so one failure does not stop the rest.
        /// </summary>
        private async Task performMELZERX3000StartAll()
        {
            try
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.WindowState = WindowState.Normal;

                // Show and hide animations are turned off for this dialog.
                ProgressDialogController controller = await metroWindow.ShowProgressAsync("PELRIVEX X3000 - Start", "Bitte warten, es werden in Kürze alle PELRIVEX X3000 Anwendungen gestartet!", false, new MetroDialogSettings() { AnimateShow = false, AnimateHide = false });

                // The list is filtered by host name, compared case-insensitively, and by IsActive,
                // so apps of other machines are never started here.
                List<CustomAppDetailsItem> activeCustomApps = new List<CustomAppDetailsItem>(_settings.CustomAppItems.Where(app => app.HostName?.ToLower() == Environment.MachineName.ToLower() && app.IsActive == true));

                foreach (CustomAppDetailsItem customApp in activeCustomApps)
                {
                    if(customApp.IsActive == true)
                    {
                        // StartNew with an async lambda returns a Task of a Task; Unwrap lets the
                        // await wait until customApp.Start has finished, so apps start one after
                        // another.
                        await Task.Factory.StartNew(async () =>
                        {
                            controller.SetIndeterminate();
                            controller.SetMessage($"Starte {customApp.Type.ToString()}\nName: {customApp.Name}");

                            logger.Info($@"Modul-Extern-START | {customApp.Type.ToString()} {customApp.Name}");
                            
                            try
                            {
                                // A failing app only changes the dialog message and the log; the
                                // loop moves on to the next app.
                                await customApp.Start();
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, $@"Fehler bei Start {customApp.Name}");
                                controller.SetMessage($"Starte {customApp.Type.ToString()}\nName: {customApp.Name}\nFehler beim Start: {ex.Message}");
                            }
                        }).Unwrap();
                    }
                }

                try
                {
                    try
                    {
                        logger.Info("Es werden in Kürze alle Programme gestartet");
                        // DelayMs is converted to an int and passed along with only the modules
                        // whose machine name equals this machine, compared case-insensitively.
                        await Common.StartAll(controller, Convert.ToInt32(_settings.DelayMs), _settings.ModulItems.Where(m => m.MachineName?.ToLower() == Environment.MachineName.ToLower()).ToList(), _settings.Freigabeverzeichnis);
                    }
                    catch(Exception ex)
                    {
                        logger.Error(ex, "StartAll konnte nicht ausgeführt werden");
                    }
                }
                finally
                {
                    await controller.CloseAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unerwarteter Fehler beim Starten aller Module");
            }
            finally
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Starts one module synchronously on the dispatcher thread; exceptions are logged with the
        /// module's type and WsNr and never reach the tick.
        /// </summary>
        private void performMELZERX3000Start(ModulModel modul)
        {
            try
            {
                modul.Start(_settings.Freigabeverzeichnis);
                // Example: type A, WsNr 001 and machine PC01 log Modul-START | A 001 auf PC01;
                // with no machine name the auf part is left out.
                logger.Info($@"Modul-START | {modul.ModulTyp.ToString()} {modul.WsNr}{((string.IsNullOrEmpty(modul.MachineName)) ? "" : $" auf {modul.MachineName}")}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{modul.ModulTyp.ToString()} {modul.WsNr} konnte nicht gestartet werden");
            }
        }

        /// <summary>
        /// Writes this client's version file and, if X3000CCC.zip is in the share, updates from it
        /// and restarts the client minimized; without the zip only an error is shown.
        /// </summary>
        private async Task performUpdate()
        {
            try
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.WindowState = WindowState.Normal;

                // The version file is written before the zip is checked, so a missing zip or a
                // failed update does not trigger another update on the next tick.
                File.WriteAllText($@"{_settings.Freigabeverzeichnis}\controlcenter_{Environment.MachineName.ToUpper()}.txt", APP_VERSION);
                logger.Info("X3000ControlCenterClient-Update wird gestartet");

                if (File.Exists($@"{_settings.Freigabeverzeichnis}\X3000ControlCenterClient\X3000CCC.zip") == true)
                {
                    ProgressDialogController controller = await metroWindow.ShowProgressAsync("X3000ControlCenter - Update", "Bitte warten, X3000ControlCenter-Client wird aktualisiert!", false);
                    controller.SetIndeterminate();

                    try
                    {
                        // The update runs on a worker thread; when it completes without an
                        // exception the dialog is closed before the restart.
                        await Task.Factory.StartNew(() => Update.ControlCenterClient(_settings.Freigabeverzeichnis + @"\X3000ControlCenterClient\X3000CCC.zip"));
                        await controller.CloseAsync();
                        // The new process gets the current version and the minimize flag on its
                        // command line.
                        Funktionen.Restart($"-c version={APP_VERSION} -minimize");
                    }
                    catch (Exception ex)
                    {
                        // On failure the progress dialog is closed first so the error message is
                        // not hidden behind it.
                        await controller.CloseAsync();
                        await metroWindow.ShowMessageAsync("Fehler bei 'X3000ControlCenter - Update'", $"X3000ControlCenter-Client Update ist fehlgeschlagen!{Environment.NewLine}Fehler: {ex.Message}{Environment.NewLine}Für weitere Informationen bitte Logbuch prüfen.");
                    }
                }
                else
                {
                    logger.Error($"{_settings.Freigabeverzeichnis}\\X3000ControlCenterClient\\X3000CCC.zip nicht vorhanden");
                    await metroWindow.ShowMessageAsync("Fehler!", $"{_settings.Freigabeverzeichnis}\\X3000ControlCenterClient\\X3000CCC.zip nicht vorhanden");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unerwarteter Fehler beim Update");
            }
            finally
            {
                // The application and main window are checked for null before the window is
                // minimized.
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                }
            }
        }

        /// <summary>
        /// Asks the WPF application to shut down when endCCC.bew requests it; any exception from
        /// the call is swallowed.
        /// </summary>
        private void performShutdown()
        {
            try
            {
                logger.Info("Automatisches Programmende durch endCCC.bew");
                Application.Current.Shutdown();
            }
            catch { }
        }
    }
}
