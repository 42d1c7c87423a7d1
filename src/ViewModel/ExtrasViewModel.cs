/*
 * Creates desktop shortcuts, stops the application's processes and runs the WKC setup. It also
 * registers or removes an autostart task and a daily reboot task in the Windows Task Scheduler,
 * and keeps a list of "net use" drive mappings in sync with mapping.bat in the working directory.
 * When the view loads, setupView reads the state back from the scheduled tasks and from
 * mapping.bat, so the save methods and setupView must agree on task names and on the layout of
 * each task's first action and trigger. Every change to the mapping list rewrites mapping.bat from
 * ServerMappings, which is the file's only source. Long operations run on worker tasks behind
 * MahApps progress dialogs, and failures are logged and shown as message dialogs.
 */
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using X3000_ControlCenterCommon;
using X3000_ControlCenterFunction;
using WinTaskScheduler = Microsoft.Win32.TaskScheduler;

namespace X3000ControlCenterClient.ViewModel
{
    class ExtrasViewModel : MVVMBase
    {
        #region LOGGER
        /// <summary>
        /// NLog hands out the same logger for the same name, so these entries go to the shared
        /// "ControlCenterLogger" target that openLOG later opens.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ControlCenterLogger");
        #endregion

        #region FIELDS
        /// <summary>
        /// Taken once in the constructor from the global configuration container. It supplies the
        /// share directory, the module and machine lists and the WKC setup flag.
        /// </summary>
        ControlCenterSettings _settings;
        /// <summary>
        /// Each dialog call passes this view model as context, so the view must be registered with
        /// the coordinator for the dialogs to appear.
        /// </summary>
        MahApps.Metro.Controls.Dialogs.IDialogCoordinator _dialogCoordinator;
        /// <summary>
        /// The pending entry bound to the input form. addServerMapping completes it, adds it to the
        /// list and then swaps in a fresh instance.
        /// </summary>
        Model.Extras.ServerMapping _serverMapping;

        /// <summary>
        /// True only when the global WKC setup flag is on and this machine's entry is checked.
        /// setupView computes it.
        /// </summary>
        bool _isWKCSetup;

        /// <summary>
        /// Loaded from whether the scheduled autostart task exists, and read by
        /// saveAutostartSettings to decide whether the task is recreated after deletion.
        /// </summary>
        bool _isAutostartEnabled;
        /// <summary>
        /// Adds the "-s" argument to the autostart task. setupView sets it back when the stored
        /// arguments contain "-s".
        /// </summary>
        bool _isAutostartStartAll;

        bool _isRebootEnabled;
        /// <summary>
        /// Time of day for the daily reboot. Null means no time is chosen, and saveRebootSettings
        /// refuses to run until one is set.
        /// </summary>
        TimeSpan? _rebootTime;

        bool _isServerMappingEnabled;
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Only prepares state and commands. Tasks and mapping.bat are read later, when
        /// ExtrasWindowLoadedCmd runs setupView.
        /// </summary>
        public ExtrasViewModel(MahApps.Metro.Controls.Dialogs.IDialogCoordinator instance)
        {
            _dialogCoordinator = instance;
            // The settings object is captured here, so later reads see whatever that shared
            // instance holds at that time.
            _settings = Model.Global.ConfigurationContainer.Instance.Settings;

            // Created before any command can run, because setupView clears it and readMapping
            // fills it.
            ServerMappings = new ObservableCollection<Model.Extras.ServerMapping>();
            ServerMapping = new Model.Extras.ServerMapping();

            setupCommand();
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// Mirrors mapping.bat. Adding or removing an entry is followed by createMappingBat, which
        /// writes one line per entry in list order.
        /// </summary>
        public ObservableCollection<Model.Extras.ServerMapping> ServerMappings { get; set; }
        /// <summary>
        /// Replacing this object raises a change notification so the form rebinds to the new, empty
        /// entry after an add.
        /// </summary>
        public Model.Extras.ServerMapping ServerMapping
        {
            get { return _serverMapping; }
            set
            {
                _serverMapping = value;
                OnPropertyChanged("ServerMapping");
            }
        }

        public bool IsWKCSetup
        {
            get { return _isWKCSetup; }
            set
            {
                _isWKCSetup = value;
                OnPropertyChanged("IsWKCSetup");
            }
        }

        public bool IsAutostartEnabled
        {
            get { return _isAutostartEnabled; }
            set
            {
                _isAutostartEnabled = value;
                OnPropertyChanged("IsAutostartEnabled");
            }
        }
        public bool IsAutostartStartAll
        {
            get { return _isAutostartStartAll; }
            set
            {
                _isAutostartStartAll = value;
                OnPropertyChanged("IsAutostartStartAll");
            }
        }

        public bool IsRebootEnabled
        {
            get { return _isRebootEnabled; }
            set
            {
                _isRebootEnabled = value;
                OnPropertyChanged("IsRebootEnabled");
            }
        }
        /// <summary>
        /// Nullable so the view can show "no time chosen". saveRebootSettings also sets it to null
        /// when the reboot is disabled.
        /// </summary>
        public TimeSpan? RebootTime
        {
            get { return _rebootTime; }
            set
            {
                _rebootTime = value;
                OnPropertyChanged("RebootTime");
            }
        }

        public bool IsServerMappingEnabled
        {
            get { return _isServerMappingEnabled; }
            set
            {
                _isServerMappingEnabled = value;
                OnPropertyChanged("IsServerMappingEnabled");
            }
        }
        #endregion

        #region COMMAND
        /// <summary>
        /// Every command below is wired to its handler in setupCommand, which the constructor
        /// calls.
        /// </summary>
        public RelayCommand ExtrasWindowLoadedCmd { get; set; }

        public RelayCommand CreateIconsCmd { get; set; }
        public RelayCommand CreateStartIconsCmd { get; set; }

        public RelayCommand KillProcessesCmd { get; set; }
        public RelayCommand StartWKCSetupCmd { get; set; }

        public RelayCommand SaveAutostartSettingsCmd { get; set; }
        public RelayCommand SaveRebootSettingsCmd { get; set; }

        public RelayCommand AddServerMappingCmd { get; set; }

        public RelayCommand DeleteServerMappingCmd { get; set; }
        public RelayCommand RunServerMappingCmd { get; set; }
        public RelayCommand IsActiveChangedServerMappingCmd { get; set; }

        public RelayCommand OpenLOGCmd { get; set; }

        public RelayCommand PasswordChangedCmd { get; set; }
        #endregion

        #region FUNCTIONS

        /// <summary>
        /// setupView clears the mapping list before reading mapping.bat, so loading the window
        /// again does not duplicate entries.
        /// </summary>
        public void extrasWindowLoaded(object obj)
        {
            logger.Info("****Extras******");

            setupView();
        }

        /// <summary>
        /// Matches module items to this PC by comparing machine names in upper case. A null
        /// MachineName becomes an empty string, so it never matches. Only the matching modules are
        /// passed on, together with the share directory.
        /// </summary>
        private void createIcons(object obj)
        {
            //Verknüpfungen erstellen
            ControlCenter.CreateIcons(_settings.ModulItems.Where(m => (m.MachineName ?? string.Empty).ToUpper() == Environment.MachineName.ToUpper()).ToList(), _settings.Freigabeverzeichnis);

            logger.Info(@"PELRIVEX X3000 Verknüpfungen wurden erstellt");
        }
        /// <summary>
        /// Writes three desktop shortcuts to the same client executable. They differ only in their
        /// arguments: none, "-s -minimize" and "-e -minimize". A shortcut whose .lnk file already
        /// exists is left as it is, so running the command twice changes nothing.
        /// </summary>
        private void createStartIcons(object obj)
        {
            string sDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // One try covers all three shortcuts, so an exception while creating the first stops
            // the other two. The error is only logged and no dialog appears.
            try
            {
                //create Shortcut
                IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();

                //ControlCenter ClientVerknüpfung erstellen
                string sShortcutPath = sDesktopPath + @"\X3000ControlCenter-Client.lnk";
                // The existence check stops Save from overwriting a shortcut the user may have
                // edited.
                if (!File.Exists(sShortcutPath))
                {
                    IWshRuntimeLibrary.IWshShortcut shortcutControlCenter = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(sShortcutPath);

                    shortcutControlCenter.Description = "X3000ControlCenter-Client";
                    shortcutControlCenter.WorkingDirectory = @"C:\MFSERVER\X3000ControlCenterClient";
                    shortcutControlCenter.TargetPath = @"C:\MFSERVER\X3000ControlCenterClient\X3000ControlCenterClient.exe";
                    shortcutControlCenter.Arguments = string.Empty;

                    shortcutControlCenter.Save();
                    logger.Info(@"Verknüpfung X3000ControlCenterClient wurde erstellt");
                }

                //Start-Verknüpfung erstellen
                sShortcutPath = sDesktopPath + @"\MELZER X3000 START.lnk";
                if (!File.Exists(sShortcutPath))
                {
                    IWshRuntimeLibrary.IWshShortcut shortcutStart = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(sShortcutPath);

                    shortcutStart.Description = "PELRIVEX X3000 Start";
                    shortcutStart.WorkingDirectory = @"C:\MFSERVER\X3000ControlCenterClient";
                    shortcutStart.TargetPath = @"C:\MFSERVER\X3000ControlCenterClient\X3000ControlCenterClient.exe";
                    shortcutStart.Arguments = "-s -minimize";

                    shortcutStart.Save();
                    logger.Info(@"Verknüpfung PELRIVEX X3000 START wurde erstellt");
                }

                //Stop-Verknüpfung erstellen
                sShortcutPath = sDesktopPath + @"\MELZER X3000 STOPP.lnk";
                if (!File.Exists(sShortcutPath))
                {
                    IWshRuntimeLibrary.IWshShortcut shortcutStop = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(sShortcutPath);

                    shortcutStop.Description = "PELRIVEX X3000 Stop";
                    shortcutStop.WorkingDirectory = @"C:\MFSERVER\X3000ControlCenterClient";
                    shortcutStop.TargetPath = @"C:\MFSERVER\X3000ControlCenterClient\X3000ControlCenterClient.exe";
                    shortcutStop.Arguments = "-e -minimize";

                    shortcutStop.Save();
                    logger.Info(@"Verknüpfung PELRIVEX X3000 STOP wurde erstellt");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ControlCenter Verknüpfungen konnten nicht erstellt werden");
            }
        }

        /// <summary>
        /// Asks for confirmation first. Only a Negative answer returns, so any other dialog result
        /// goes on to stop the processes.
        /// </summary>
        private async void killProcesses(object obj)
        {
            MetroDialogSettings msSettingsWarning = new MetroDialogSettings()
            {
                AffirmativeButtonText = "Ja",
                NegativeButtonText = "Nein",
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };
            MessageDialogResult result = await _dialogCoordinator.ShowMessageAsync(this,
                                                                "Warnung!",
                                                                "Wollen Sie wirklich alle PELRIVEX X3000 Anwendungen von diesem PC beenden?",
                                                                MessageDialogStyle.AffirmativeAndNegative,
                                                                msSettingsWarning);
            if (result == MessageDialogResult.Negative)
                return;

            X3000.KillAllProcesses();

            // The same settings object is reused for the info dialog. The button text is changed
            // to "OK", and the negative text is ignored because the style is Affirmative only.
            msSettingsWarning.AffirmativeButtonText = "OK";
            msSettingsWarning.AnimateShow = false;
            msSettingsWarning.AnimateHide = true;
            await _dialogCoordinator.ShowMessageAsync(this,
                                                     "PELRIVEX X3000 - Stop",
                                                     "Alle PELRIVEX X3000 Anwendungen wurden beendet",
                                                     MessageDialogStyle.Affirmative,
                                                     msSettingsWarning);
        }
        /// <summary>
        /// Shows a progress dialog that cannot be cancelled, then runs the setup on a worker task.
        /// A wkcsetup_client.bat in the share directory takes priority over the built-in routine.
        /// The finally block closes the progress dialog on every path, including exceptions.
        /// </summary>
        private async void startWKCSetup(object obj)
        {
            logger.Info(@"WKC-Setup wird gestartet (manuell bei Extras!)");
            MahApps.Metro.Controls.Dialogs.ProgressDialogController pdProgress = await _dialogCoordinator.ShowProgressAsync(this, "WKC-SETUP", "Bitte warten, WKC-Setup wird ausgeführt...\nDieser Vorgang kann bis zu 5min dauern!", false);
            pdProgress.SetIndeterminate();
            try
            {
                // Stays false unless one of the two paths reports success, and that drives the
                // failure dialog below.
                bool wkcSetupResult = false;

                // The batch file counts as successful only when Run returns exit code 0. An
                // exception in this branch is not caught here; it leaves through the finally
                // block.
                if (File.Exists(_settings.Freigabeverzeichnis + @"\wkcsetup_client.bat"))
                {
                    //WKCSetup aus Datei starten
                    await Task.Factory.StartNew(() =>
                    {
                        if (new BatFile(_settings.Freigabeverzeichnis + @"\wkcsetup_client.bat").Run() == 0)
                            wkcSetupResult = true;                            
                    });
                }
                else
                {
                    //WKCSetup starten
                    try
                    {
                        // An exception here shows its message, and wkcSetupResult stays false, so
                        // the user then also sees the "not fully executed" dialog.
                        wkcSetupResult = await Task.Factory.StartNew(() => { return X3000.ClientWKCSetup(_settings.Freigabeverzeichnis); });                            
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        await _dialogCoordinator.ShowMessageAsync(this,
                                                                "Fehler bei 'WKC-SETUP'",
                                                                "WKC-Setup konnte nicht ausgeführt werden" + "\n" +
                                                                "Fehler: " + ex.Message,
                                                                MessageDialogStyle.Affirmative);
                    }
                }
                if (!wkcSetupResult)
                {
                    await _dialogCoordinator.ShowMessageAsync(this,
                                                            "Fehler bei 'WKC-SETUP'",
                                                            "WKC-Setup wurde nicht vollständig ausgeführt" + "\n" +
                                                            "Logbuch prüfen und wkcsetup.bat manuell starten!",
                                                            MessageDialogStyle.Affirmative);
                }
            }
            finally
            {
                await pdProgress.CloseAsync();
            }
        }

        /// <summary>
        /// Process.Start on a file path opens it with its associated program. The log is expected
        /// next to the working directory, and a failure is only logged.
        /// </summary>
        private void openLOG(object obj)
        {
            logger.Info("Open Log-File");

            try
            {
                Process.Start(Directory.GetCurrentDirectory() + @"\ControlCenterClient.log");
            }
            catch
            {
                logger.Error(@"Logbuch konnte nicht geöffnet werden" + " | " + "Pfad: " + Directory.GetCurrentDirectory() + @"\ControlCenterClient.log");
            }
        }

        /// <summary>
        /// The existing autostart task is always deleted first, so saving with autostart disabled
        /// simply removes it. If the deletion fails, the method stops and creates nothing. When
        /// autostart is enabled, a new task is registered and shortcuts to the client in the
        /// startup folders are removed, which leaves the task as the autostart route.
        /// </summary>
        private async void saveAutostartSettings(object obj)
        {
            try
            {
                //delete existing Task
                using (WinTaskScheduler.TaskService service = new WinTaskScheduler.TaskService())
                {
                    // The task name must match the one used in Create below and in setupView, or
                    // the old task is neither found nor removed.
                    var task = service.GetTask("X3000ControlCenter-Client Task");
                    if (task != null)
                    {
                        // The delete goes through TaskSchedulerClient by name, not through the
                        // TaskService that found the task.
                        using (TaskSchedulerClient scheduler = new TaskSchedulerClient())
                        {
                            scheduler.Delete(task.Name);
                        }
                        task.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {                
                logger.Error(ex, "Autostart-Aufgabe konnte nicht gelöscht werden");
                await _dialogCoordinator.ShowMessageAsync(this,
                                                        "Fehler bei 'Autostart - Task'",
                                                        "Autostart-Aufgabe konnte nicht gelöscht werden" + "\n" +
                                                        "Fehler: " + ex.Message,
                                                        MessageDialogStyle.Affirmative);
                return;
            }
            if (IsAutostartEnabled)
            {
                try
                {
                    //create Task
                    using (var service = new WinTaskScheduler.TaskService())
                    {
                        WinTaskScheduler.TaskDefinition td = service.NewTask();
                        td.RegistrationInfo.Description = "X3000ControlCenter-Client Autostart";
                        td.RegistrationInfo.Author = "Pelrivex GmbH";
                        // The task runs as the current Windows user with limited rights (LUA), and
                        // the logon trigger below fires only for that same user.
                        td.Principal.UserId = WindowsIdentity.GetCurrent().Name;
                        td.Principal.RunLevel = WinTaskScheduler.TaskRunLevel.LUA;

                        td.Triggers.Add(new WinTaskScheduler.LogonTrigger { Enabled = true, UserId = WindowsIdentity.GetCurrent().Name });

                        // Example: with IsAutostartStartAll set, the arguments become "-minimize
                        // -s". setupView later looks for "-s" in them.
                        string arguments = "-minimize";
                        if (IsAutostartStartAll)
                            arguments += " -s";
                        // The executable and working directory come from the current directory, so
                        // the task points wherever the client was started from when saved.
                        td.Actions.Add(new WinTaskScheduler.ExecAction(Directory.GetCurrentDirectory() + @"\X3000ControlCenterClient.exe", arguments, Directory.GetCurrentDirectory()));

                        // Both battery settings are turned off so the task still starts, and keeps
                        // running, on a laptop without mains power.
                        td.Settings.StopIfGoingOnBatteries = false;
                        td.Settings.DisallowStartIfOnBatteries = false;

                        using (var scheduler = new TaskSchedulerClient())
                        {
                            // Registered from the definition's XML rather than through the
                            // TaskService, using the fixed name that setupView and the next delete
                            // look up.
                            scheduler.Create("X3000ControlCenter-Client Task", td.XmlText);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Autostart-Aufgabe konnte nicht angelegt werden");
                    await _dialogCoordinator.ShowMessageAsync(this,
                                                            "Fehler bei 'Autostart - Task'",
                                                            "Autostart-Aufgabe konnte nicht erstellt werden" + "\n" +
                                                            "Fehler: " + ex.Message,
                                                            MessageDialogStyle.Affirmative);
                    return;
                }

                //delete existing Shortcuts in startup folder
                try
                {
                    ControlCenter.DeleteShortcutsFromStartupFolders("X3000ControlCenterClient.exe");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Verknüpfungen konnten nicht aus dem Startup-Ordner entfernt werden. Bitte Startup-Ordner prüfen und Verknüpfungen löschen");
                    await _dialogCoordinator.ShowMessageAsync(this,
                                                            "Fehler bei 'Autostart - Task'",
                                                            "Verknüpfungen konnten nicht aus dem Startup-Ordner entfernt werden. Bitte Startup-Ordner prüfen und Verknüpfungen löschen" + "\n" +
                                                            "Fehler: " + ex.Message,
                                                            MessageDialogStyle.Affirmative);
                }
            }
        }
        /// <summary>
        /// RebootTime must be set even when only disabling, because this check comes before the old
        /// task is deleted. After the old task is removed, a new one is created only if the reboot
        /// is enabled. Otherwise the stored time is cleared.
        /// </summary>
        private async void saveRebootSettings(object obj)
        {
            if (RebootTime == null)
            {
                await _dialogCoordinator.ShowMessageAsync(this,
                                                        "Warnung bei 'PC-Neustart - Task'",
                                                        "Sie müssen zuerst eine Uhrzeit auswählen",
                                                        MessageDialogStyle.Affirmative);
                return;
            }
            try
            {
                //delete existing Task
                using (WinTaskScheduler.TaskService service = new WinTaskScheduler.TaskService())
                {
                    // The name must match the one in Create below and in setupView.
                    var task = service.GetTask("X3000ControlCenter-Client Reboot Task");
                    if (task != null)
                    {
                        using (TaskSchedulerClient scheduler = new TaskSchedulerClient())
                        {
                            scheduler.Delete(task.Name);
                        }
                        task.Dispose();
                    }
                }
            }            
            catch (Exception ex)
            {
                logger.Error(ex, "Reboot-Aufgabe konnte nicht gelöscht werden");
                await _dialogCoordinator.ShowMessageAsync(this,
                                                        "Fehler bei 'PC-Neustart - Task'",
                                                        "Neustart-Aufgabe konnte nicht gelöscht werden" + "\n" +
                                                        "Fehler: " + ex.Message,
                                                        MessageDialogStyle.Affirmative);
                return;
            }            
            // Reads the field directly. It holds the same value as IsRebootEnabled.
            if (_isRebootEnabled)
            {
                try
                {
                    //create Task
                    using (var service = new WinTaskScheduler.TaskService())
                    {
                        WinTaskScheduler.TaskDefinition td = service.NewTask();
                        td.RegistrationInfo.Description = "X3000ControlCenter-Client Daily-Reboot";
                        td.RegistrationInfo.Author = "Pelrivex GmbH";
                        td.Principal.UserId = WindowsIdentity.GetCurrent().Name;
                        td.Principal.RunLevel = WinTaskScheduler.TaskRunLevel.LUA;

                        // The start boundary is today's date plus the chosen time. Example: 03:30
                        // gives today at 03:30, repeated every day. Marking it Unspecified keeps
                        // it free of any UTC or local kind. setupView reads back only its
                        // TimeOfDay.
                        td.Triggers.Add(new WinTaskScheduler.DailyTrigger(1) { Enabled = true, DaysInterval = 1, StartBoundary = DateTime.SpecifyKind(DateTime.Now.Date + RebootTime.Value, DateTimeKind.Unspecified) });

                        // The task starts the client with "-restart" from the directory the client
                        // was started from when saved.
                        td.Actions.Add(new WinTaskScheduler.ExecAction(Directory.GetCurrentDirectory() + @"\X3000ControlCenterClient.exe", "-restart", Directory.GetCurrentDirectory()));

                        // WakeToRun lets the task wake the PC from sleep at the set time. The
                        // battery settings keep it from being skipped on battery power.
                        td.Settings.WakeToRun = true;
                        td.Settings.StopIfGoingOnBatteries = false;
                        td.Settings.DisallowStartIfOnBatteries = false;

                        using (var scheduler = new TaskSchedulerClient())
                        {
                            scheduler.Create("X3000ControlCenter-Client Reboot Task", td.XmlText);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Reboot-Aufgabe konnte nicht angelegt werden");
                    await _dialogCoordinator.ShowMessageAsync(this,
                                                            "Fehler bei 'PC-Neustart - Task'",
                                                            "Neustart-Aufgabe konnte nicht erstellt werden" + "\n" +
                                                            "Fehler: " + ex.Message,
                                                            MessageDialogStyle.Affirmative);
                    return;
                }
            }
            else
            {
                // Clears the time so the view shows no reboot schedule, matching what setupView
                // shows when the task is missing.
                RebootTime = null;
            }
        }

        /// <summary>
        /// The command parameter's string form becomes the pending entry's password, which
        /// addServerMapping then writes into the command text.
        /// </summary>
        private void passwordChanged(object obj)
        {
            ServerMapping.Password = obj.ToString();
        }
        /// <summary>
        /// Normalises the pending entry and builds its "net use" line. Example: server "srv\data",
        /// drive "Z", user "u1", password "p" gives `net use Z: \\srv\data  /user:"u1" p
        /// /persistent:yes`. The doubled spaces do no harm, because readMapping drops empty parts.
        /// The entry is added as active, mapping.bat is rewritten, and a new empty entry replaces
        /// the form's object.
        /// </summary>
        private async void addServerMapping(object obj)
        {
            if (string.IsNullOrEmpty(ServerMapping.ServerName))
            {
                await _dialogCoordinator.ShowMessageAsync(this,
                                                        "Warnung bei 'Server-Mapping'",
                                                        "Das Feld Servername ist leer",
                                                        MessageDialogStyle.Affirmative);
                return;
            }

            // A UNC path needs the leading double backslash. readMapping also uses it to tell the
            // server name apart from the drive letter.
            if (!ServerMapping.ServerName.StartsWith(@"\\"))
                ServerMapping.ServerName = @"\\" + ServerMapping.ServerName;

            // Example: "Z" becomes "Z:". An empty drive letter is left out of the command.
            if (!String.IsNullOrEmpty(ServerMapping.DriveLetter) && !ServerMapping.DriveLetter.EndsWith(":"))
                ServerMapping.DriveLetter = ServerMapping.DriveLetter + ":";

            ServerMapping.CommandText = @"net use ";
            if (!String.IsNullOrEmpty(ServerMapping.DriveLetter))
                ServerMapping.CommandText += ServerMapping.DriveLetter + " ";
            ServerMapping.CommandText += ServerMapping.ServerName + " ";

            // The user name is wrapped in quotes so names with spaces stay one argument.
            // readMapping strips the quotes again.
            if (!String.IsNullOrEmpty(ServerMapping.UserName))
                ServerMapping.CommandText += " /user:" + "\"" + ServerMapping.UserName + "\" ";

            if (!String.IsNullOrEmpty(ServerMapping.Password))
                ServerMapping.CommandText += ServerMapping.Password + " ";

            ServerMapping.CommandText += " /persistent:yes";

            ServerMapping.IsActive = true;

            // The same object is kept in the list, which is why a new instance is assigned below
            // rather than clearing the fields of this one.
            ServerMappings.Add(ServerMapping);
            createMappingBat();

            ServerMapping = new Model.Extras.ServerMapping();
        }
        /// <summary>
        /// Ignores null or anything that is not a ServerMapping. Otherwise the entry is removed and
        /// the file rewritten without its line.
        /// </summary>
        private void deleteServerMapping(object obj)
        {
            if (obj == null)
                return;

            var server = obj as Model.Extras.ServerMapping;

            if (server == null)
                return;


            ServerMappings.Remove(server);
            createMappingBat();
        }
        /// <summary>
        /// Only each entry's CommandText is written, so the file reflects IsActive only through
        /// that text.
        /// </summary>
        private void isActiveChangedServerMapping(object obj)
        {
            createMappingBat();
        }
        /// <summary>
        /// Runs a single mapping's command once, now, in a hidden cmd.exe and shows standard error
        /// when the exit code is not zero. IsActive is forced to true while it runs and restored
        /// afterwards.
        /// </summary>
        private async void runServerMapping(object obj)
        {
            Model.Extras.ServerMapping server;

            if (obj != null)
            {
                server = obj as Model.Extras.ServerMapping;
                if (server != null)
                {
                    // The original flag is saved so the temporary true set below does not last.
                    bool isActive = server.IsActive;

                    ProgressDialogController pdProgress = await _dialogCoordinator.ShowProgressAsync(this, "Netzwerkverbindung", "Bitte warten, Mapping wird aufgeführt...", false);
                    pdProgress.SetIndeterminate();

                    try
                    {
                        try
                        {
                            server.IsActive = true;
                            // StartNew with an async lambda returns a task of a task. Unwrap makes
                            // the await wait for the inner work as well, including the error
                            // dialog, before the progress dialog closes.
                            await Task.Factory.StartNew(async () =>
                            {
                                using (Process process = Process.Start(new ProcessStartInfo()
                                {
                                    FileName = "cmd.exe",
                                    Arguments = "/C" + server.CommandText,
                                    UseShellExecute = false,
                                    RedirectStandardError = true,
                                    CreateNoWindow = true
                                }))
                                {
                                    // Standard error is read to the end before WaitForExit, so a
                                    // full error pipe cannot leave both sides waiting on each
                                    // other.
                                    string error = process.StandardError.ReadToEnd();
                                    process.WaitForExit();

                                    if (process.ExitCode != 0)
                                    {
                                        await _dialogCoordinator.ShowMessageAsync(this,
                                                                                "Fehler bei 'Server-Mapping'",
                                                                                "Befehl konnte nicht erfolgreich ausgeführt werden" + "\n" +
                                                                                "Fehler: " + error,
                                                                                MessageDialogStyle.Affirmative);
                                    }
                                }
                            }).Unwrap();
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Mapping Befehl konnte nicht ausgeführt werden");
                            await _dialogCoordinator.ShowMessageAsync(this,
                                                                    "Fehler bei 'Server-Mapping'",
                                                                    "Befehl konnte nich ausgeführt werden" + "\n" +
                                                                    "Fehler: " + ex.Message,
                                                                    MessageDialogStyle.Affirmative);
                        }
                    }
                    finally
                    {
                        await pdProgress.CloseAsync();
                    }
                    // Runs after the progress dialog is closed, on both the success and the
                    // failure path.
                    server.IsActive = isActive;
                }
            }
        }

        /// <summary>
        /// Each command is built from its handler alone. This must run before the view binds, which
        /// the constructor ensures.
        /// </summary>
        private void setupCommand()
        {
            ExtrasWindowLoadedCmd = new RelayCommand(extrasWindowLoaded);

            CreateIconsCmd = new RelayCommand(createIcons);
            CreateStartIconsCmd = new RelayCommand(createStartIcons);

            KillProcessesCmd = new RelayCommand(killProcesses);
            StartWKCSetupCmd = new RelayCommand(startWKCSetup);

            SaveAutostartSettingsCmd = new RelayCommand(saveAutostartSettings);
            SaveRebootSettingsCmd = new RelayCommand(saveRebootSettings);

            OpenLOGCmd = new RelayCommand(openLOG);

            AddServerMappingCmd = new RelayCommand(addServerMapping);
            DeleteServerMappingCmd = new RelayCommand(deleteServerMapping);
            RunServerMappingCmd = new RelayCommand(runServerMapping);
            IsActiveChangedServerMappingCmd = new RelayCommand(isActiveChangedServerMapping);

            PasswordChangedCmd = new RelayCommand(passwordChanged);
        }
        /// <summary>
        /// Rebuilds the view state from outside sources: the settings for the WKC setup flag, the
        /// two scheduled tasks for the autostart and reboot options, and mapping.bat for the
        /// mapping list.
        /// </summary>
        private void setupView()
        {
            //Prüfen, ob für diesen PC in ControlCenter ein WKC-SETUP vorgesehen ist
            IsWKCSetup = _settings.WKCSetup ? _settings.MachineItems.Where(s => s.Name.ToUpper() == Environment.MachineName.ToUpper()).Select(m => m.IsChecked).FirstOrDefault() : false;

            using (WinTaskScheduler.TaskService service = new WinTaskScheduler.TaskService())
            {
                var task = service.GetTask("X3000ControlCenter-Client Task");
                if (task != null)
                {
                    IsAutostartEnabled = true;
                    // Assumes the first action is the ExecAction that saveAutostartSettings
                    // created. Any argument string containing "-s" counts as "start all".
                    if ((task.Definition.Actions.First() as WinTaskScheduler.ExecAction).Arguments.Contains("-s"))
                    {
                        IsAutostartStartAll = true;
                    }
                }
                task = service.GetTask("X3000ControlCenter-Client Reboot Task");
                if (task != null)
                {
                    IsRebootEnabled = true;
                    // Assumes the first trigger is the DailyTrigger created in saveRebootSettings.
                    // Only its time of day is kept, not its date.
                    var trigger = task.Definition.Triggers.First() as WinTaskScheduler.DailyTrigger;
                    RebootTime = trigger.StartBoundary.TimeOfDay;
                }
                else
                {
                    IsRebootEnabled = false;
                    RebootTime = null;
                }
            }

            ServerMappings.Clear();
            readMapping();
        }

        /// <summary>
        /// Parses each line of mapping.bat into a ServerMapping. Lines that do not start with "net
        /// use" or "rem net use", that carry /delete, that lack a network name or that throw are
        /// logged and skipped. Skipped lines are not in ServerMappings, so the next
        /// createMappingBat rewrite drops them from the file.
        /// </summary>
        private void readMapping()
        {
            if (File.Exists(Directory.GetCurrentDirectory() + @"\mapping.bat"))
            {
                foreach (string line in File.ReadAllLines(Directory.GetCurrentDirectory() + @"\mapping.bat"))
                {
                    try
                    {
                        // The check is case-insensitive. A "rem" prefix marks a mapping that is
                        // kept but switched off. Empty lines fail this check and are logged as
                        // well.
                        if (!line.ToLower().StartsWith("net use") && !line.ToLower().StartsWith("rem net use"))
                        {
                            logger.Warn("Fehler in mapping.bat | Befehl startet nicht mit \"net use\" | " + line);
                            continue;
                        }

                        // The whole original line is kept as CommandText, including any "rem", so
                        // writing it back keeps the entry's state.
                        Model.Extras.ServerMapping server = new Model.Extras.ServerMapping() { IsActive = true, CommandText = line };
                        
                        var lineParts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // Rejoins a quoted value that the split on spaces broke in two. Example:
                        // `/user:"a b"` splits into `/user:"a` and `b"`. The part `b"` ends with a
                        // quote and does not start with "/", so it is joined back to `/user:"a
                        // b"`. The loop walks a copy because the list is changed inside it.
                        foreach (var linePart in new List<string>(lineParts.Where(arg => arg.EndsWith(@"""") && !arg.StartsWith("/")))) //falls Pfade in Anführungszeichen stehen, sollen die beiden Bestandteile zusammengefügt werden
                        {
                            var index = lineParts.IndexOf(linePart);
                            lineParts[index - 1] = lineParts[index - 1] + " " + linePart;
                            lineParts.Remove(linePart);
                        }


                        // Example: `rem net use Z: \\srv\data /user:"u1" p /persistent:yes`
                        // becomes inactive, and "rem" is removed, leaving the "net use" parts.
                        if (lineParts.First().ToLower().StartsWith("rem"))
                        {
                            server.IsActive = false;
                            lineParts.RemoveAt(0);
                        }

                        // List.Remove is case-sensitive and removes only the first exact match.
                        lineParts.Remove("net");
                        lineParts.Remove("use");

                        // Positional values (drive, server, password) are kept apart from "/"
                        // switches. Only the switches are lowercased, for the /delete check.
                        var settings = lineParts.Where(arg => !arg.StartsWith("/")).ToList();
                        var switches = lineParts.Where(arg => arg.StartsWith("/")).Select(arg => arg.ToLower()).ToList();

                        if (switches.Contains("/delete"))
                        {
                            logger.Warn("Fehler in mapping.bat | Delete Befehl wird übersprungen | " + line);
                            continue;
                        }

                        if (settings.Count() == 0)
                        {
                            logger.Warn("Fehler in mapping.bat | Der Netzwerkname wurde nicht erkannt | " + line);
                            continue;
                        }
                        // A first value that is not a UNC path is taken as the drive letter, with
                        // a colon added if missing. In the example this gives "Z:", then
                        // "\\srv\data" as the server and "p" as the password.
                        if (!settings.First().StartsWith(@"\\"))
                        {
                            server.DriveLetter = settings.First();
                            settings.Remove(server.DriveLetter);
                            if (!server.DriveLetter.EndsWith(":"))
                                server.DriveLetter += ":";
                        }
                        server.ServerName = settings.Where(arg => arg.StartsWith(@"\\")).FirstOrDefault();
                        settings.RemoveAll(arg => arg.StartsWith(@"\\"));
                        server.Password = settings.FirstOrDefault();

                        // Taken from the full part list, not from the switches, so the user name
                        // keeps its case. The "/user:" prefix is cut off and the quotes removed,
                        // which turns `/user:"u1"` into u1. It stays null when there is no /user
                        // switch.
                        server.UserName = lineParts.Where(arg => arg.ToLower().StartsWith(@"/user:")).FirstOrDefault();
                        server.UserName = server.UserName?.Substring("/user:".Length).Replace("\"", String.Empty);

                        ServerMappings.Add(server);
                    }
                    catch
                    {
                        logger.Warn("Fehler in mapping.bat | Die Syntax konnte nicht verarbeitet werden | " + line);
                    }
                }
            }
        }
        /// <summary>
        /// Writes one line per entry's CommandText, in list order. When the list is empty the file
        /// is deleted instead, and errors from that delete are ignored. Write errors are logged and
        /// shown. The method is async void only so it can await that dialog, so callers carry on
        /// without waiting.
        /// </summary>
        private async void createMappingBat()
        {
            try
            {
                if (ServerMappings.Count > 0)
                    File.WriteAllLines(Directory.GetCurrentDirectory() + @"\mapping.bat", ServerMappings.Select(s => s.CommandText));
                else
                {
                    try
                    {
                        File.Delete(Directory.GetCurrentDirectory() + @"\mapping.bat");
                    } 
                    catch { }                    
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "mapping.bat konnte nicht erstellt werden");
                await _dialogCoordinator.ShowMessageAsync(this,
                                                        "Fehler bei 'Server-Mapping'",
                                                        "Die Datei mapping.bat konnte nicht erstellt werden" + "\n" +
                                                        "Fehler: " + ex.Message,
                                                        MessageDialogStyle.Affirmative);
            }
        }
        #endregion
    }
}
