/*
 * Backs the dashboard window. It loads module entries and this host's active custom applications
 * from the shared settings, starts and stops them one at a time or all together, and keeps each
 * module's Run flag current. The Loaded command checks Freigabeverzeichnis, starts a one-second
 * DispatcherTimer and fills the collections. The Unloaded command stops the timer. Each tick looks
 * for a module's PRSTART file and sets Run from whether the file exists and can be deleted.
 * refreshView rebuilds the collections and first waits while a tick holds _timerIsBusy. Long
 * actions show MahApps progress or message dialogs through the injected coordinator.
 */
using MahApps.Metro.Controls.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using X3000_ControlCenterCommon;
using X3000_ControlCenterFunction;
using X3000_ControlCenterFunction.Extensions;
using X3000ControlCenterClient.Functions;
using X3000ControlCenterClient.General;
using X3000ControlCenterClient.Model.Global;

namespace X3000ControlCenterClient.ViewModel
{
	internal class DashboardViewModel : MVVMBase
	{
		private static Logger logger = LogManager.GetLogger("ControlCenterLogger");

		private ControlCenterSettings _settings;

		private IDialogCoordinator _dialogCoordinator;

		/// <summary>
		/// Drives the status scan. It is created and wired in the constructor, but it only runs
		/// between the Loaded and Unloaded commands.
		/// </summary>
		private DispatcherTimer _dispatcherTimer;

		/// <summary>
		/// Set for the length of a tick's scan. refreshView keeps polling it and only rebuilds the
		/// collections once it is false again.
		/// </summary>
		private bool _timerIsBusy;

		private ObservableCollection<ModulModel> _modulItems;

		private ObservableCollection<CustomAppDetailsItem> _customAppDetailsItems;

		/// <summary>
		/// Copied from Freigabeverzeichnis by setupView and null until then. Ticks do nothing while
		/// it is null.
		/// </summary>
		private string _kassenverzeichnis;

		/// <summary>
		/// True by default, so ticks only check modules whose MachineName matches this PC.
		/// </summary>
		private bool _isFilter = true;

		/// <summary>
		/// Lower-cased once, so the host matches below compare a lower-cased name against a
		/// lower-cased name.
		/// </summary>
		private static string _machineName = Environment.MachineName.ToLower();

		public ObservableCollection<ModulModel> ModulItems
		{
			get
			{
				return _modulItems;
			}
			set
			{
				_modulItems = value;
				OnPropertyChanged("ModulItems");
			}
		}

		public ObservableCollection<CustomAppDetailsItem> CustomAppDetailsItems
		{
			get
			{
				return _customAppDetailsItems;
			}
			set
			{
				_customAppDetailsItems = value;
				OnPropertyChanged("CustomAppDetailsItems");
			}
		}

		public string Kassenverzeichnis
		{
			get
			{
				return _kassenverzeichnis;
			}
			set
			{
				// Only a real change raises PropertyChanged, while the other setters here raise it
				// on every assignment.
				if (_kassenverzeichnis != value)
				{
					_kassenverzeichnis = value;
					OnPropertyChanged("Kassenverzeichnis");
				}
			}
		}

		public bool IsFilter
		{
			get
			{
				return _isFilter;
			}
			set
			{
				_isFilter = value;
				OnPropertyChanged("IsFilter");
			}
		}

		public RelayCommand DashboardWindowLoadedCmd { get; set; }

		public RelayCommand DashboardWindowUnloadedCmd { get; set; }

		public RelayCommand StartSingleCmd { get; set; }

		public RelayCommand EndSingleCmd { get; set; }

		public RelayCommand StartAllCmd { get; set; }

		public RelayCommand EndAllCmd { get; set; }

		public RelayCommand AddCustomApplicationCmd { get; set; }

		public RelayCommand StartCustomApplicationCmd { get; set; }

		public RelayCommand StopCustomApplicationCmd { get; set; }

		public RelayCommand SaveCustomApplicationCmd { get; set; }

		public RelayCommand DeleteCustomApplicationCmd { get; set; }

		public RelayCommand CancelEditCustomApplicationCmd { get; set; }

		public RelayCommand EditCustomApplicationCmd { get; set; }

		/// <summary>
		/// The timer gets its handler and interval here but is not started. The commands are
		/// created last, after both collections exist.
		/// </summary>
		public DashboardViewModel(IDialogCoordinator instance)
		{
			_dialogCoordinator = instance;
			_dispatcherTimer = new DispatcherTimer();
			_dispatcherTimer.Tick += dispatcherTimer_Tick;
			// The interval is 1000 ms, so the start message logs 1 s from Interval.Seconds.
			_dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
			_settings = ConfigurationContainer.Instance.Settings;
			ModulItems = new ObservableCollection<ModulModel>();
			CustomAppDetailsItems = new ObservableCollection<CustomAppDetailsItem>();
			setupCommand();
		}

		/// <summary>
		/// If Freigabeverzeichnis is empty, the application shuts down once the user closes the
		/// warning. Otherwise the timer starts and the view is filled.
		/// </summary>
		public async void dashboardWindowLoaded(object obj)
		{
			logger.Info("****Dashboard***");
			if (string.IsNullOrEmpty(_settings.Freigabeverzeichnis))
			{
				logger.Error("Das Freigabeverzeichnis hat ein ungültiges Format | Freigabeverzeichnis: " + _settings.Freigabeverzeichnis + " | Programm wird beendet!");
				await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", "Das Freigabeverzeichnis hat ein ungültiges Format\nFreigabeverzeichnis: " + _settings.Freigabeverzeichnis + "\nProgramm wird beendet!", MessageDialogStyle.Affirmative, null);
				System.Windows.Application.Current.Shutdown();
				return;
			}
			// The first tick fires a second later, on the dispatcher, so setupView below has
			// already set _kassenverzeichnis when it runs.
			StartUpdatingView();
			setupView();
		}

		public void dashboardWindowUnloaded(object obj)
		{
			StopUpdatingView();
		}

		/// <summary>
		/// Ignores null, arguments that are not a ModulModel, and modules already marked Run. In
		/// offline mode the module starts from the fixed local path instead of _kassenverzeichnis.
		/// A failure is logged and reported in a dialog.
		/// </summary>
		private async void startSingle(object obj)
		{
			if (obj == null)
			{
				return;
			}
			ModulModel m = obj as ModulModel;
			if (m == null)
			{
				return;
			}
			if (m.Run)
			{
				return;
			}
			try
			{
				m.Start(ConfigurationContainer.Instance.IsOffline ? "C:\\Kasseoff" : _kassenverzeichnis);
				logger.Info("Modul-START | " + m.ModulTyp.ToString() + " " + m.WsNr + (string.IsNullOrEmpty(m.MachineName) ? "" : (" auf " + m.MachineName)));
			}
			catch (Exception ex)
			{
				logger.Error(ex, m.ModulTyp.ToString() + " " + m.WsNr + " konnte nicht gestartet werden");
				await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", m.ModulTyp.ToString() + " " + m.WsNr + " konnte nicht gestartet werden\nBitte Logbuch prüfen!", MessageDialogStyle.Affirmative, null);
			}
		}

		/// <summary>
		/// Counterpart of startSingle for running modules. It passes _kassenverzeichnis in every
		/// mode, and a failure is only logged, with no dialog.
		/// </summary>
		private void endSingle(object obj)
		{
			if (obj == null)
			{
				return;
			}
			ModulModel m = obj as ModulModel;
			if (m == null)
			{
				return;
			}
			if (!m.Run)
			{
				return;
			}
			try
			{
				m.Stop(_kassenverzeichnis);
				logger.Info("Modul-ENDE  | " + m.ModulTyp.ToString() + " " + m.WsNr + (string.IsNullOrEmpty(m.MachineName) ? "" : (" auf " + m.MachineName)));
			}
			catch (Exception ex)
			{
				logger.Error(ex, m.ModulTyp.ToString() + " " + m.WsNr + " konnte nicht beendet werden");
			}
		}

		/// <summary>
		/// Enables Start all only when at least one module entry is loaded. Custom applications
		/// alone do not enable it.
		/// </summary>
		private bool canStartAll(object obj)
		{
			if (ModulItems == null || ModulItems.Count <= 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// If DelayMs is not an integer, the method stops before any progress dialog opens. For
		/// example, "1500" gives a delay of 1500, while "1.5" shows the error. Otherwise this
		/// host's custom applications start one by one under a single progress dialog, then
		/// Common.StartAll runs with the delay, and the dialog closes.
		/// </summary>
		private async void startAll(object obj)
		{
			int delay;
			if (!int.TryParse(_settings.DelayMs, out delay))
			{
				logger.Error("Der Wert von \"Startverzögerung [ms]\" ist nicht numerisch | Wert: " + _settings.DelayMs);
				await _dialogCoordinator.ShowMessageAsync(this, "Fehler bei 'PELRIVEX X3000 - Start'", "Der Wert von \"Startverzögerung [ms]\" ist nicht numerisch...", MessageDialogStyle.Affirmative, null);
				return;
			}
			MetroDialogSettings settings = new MetroDialogSettings
			{
				AnimateShow = false
			};
			ProgressDialogController controller = await _dialogCoordinator.ShowProgressAsync(this, "PELRIVEX X3000 - Start", "Bitte warten, es werden in Kürze alle PELRIVEX X3000 Anwendungen gestartet!", false, settings);
			// Keeps apps whose lower-cased HostName equals this PC's name and which are active. An
			// entry with a null HostName never matches.
			List<CustomAppDetailsItem> customApps = new List<CustomAppDetailsItem>(from app in _settings.CustomAppItems
				where app.HostName?.ToLower() == Environment.MachineName.ToLower() && app.IsActive
				select app);
			foreach (CustomAppDetailsItem customApp in customApps)
			{
				if (!customApp.IsActive)
				{
					continue;
				}
				// Each start runs as a task created by the factory, and the outer await, through
				// Unwrap, covers the whole start. A failure is logged and shown in the progress
				// message, and the loop goes on to the next app.
				await Task.Factory.StartNew(async delegate
				{
					try
					{
						controller.SetIndeterminate();
						controller.SetMessage("Starte " + customApp.Type.ToString() + "\nName: " + customApp.Name);
						await customApp.Start();
					}
					catch (Exception ex)
					{
						logger.Error(ex, "Fehler bei Start " + customApp.Name);
						controller.SetMessage("Starte " + customApp.Type.ToString() + "\nName: " + customApp.Name + "\nFehler beim Start: " + ex.Message);
					}
				}).Unwrap();
			}
			// Only modules whose MachineName is this PC are passed, whatever IsFilter is set to.
			await Common.StartAll(controller, delay, ModulItems.Where((ModulModel m) => m.MachineName?.ToLower() == _machineName).ToList(), _kassenverzeichnis);
			await controller.CloseAsync();
		}

		private bool canEndAll(object obj)
		{
			if (ModulItems == null || ModulItems.Count <= 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Answering Nein returns with nothing changed. After X3000.KillAllProcesses, the same
		/// settings object is reused for the closing message, with its affirmative button
		/// relabelled OK and show animation turned off.
		/// </summary>
		public async void endAll(object obj)
		{
			MetroDialogSettings settings = new MetroDialogSettings
			{
				AffirmativeButtonText = "Ja",
				NegativeButtonText = "Nein",
				AnimateHide = false,
				DefaultButtonFocus = MessageDialogResult.Affirmative
			};
			if (await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", "Wollen Sie wirklich alle PELRIVEX X3000 Anwendungen auf diesem PC beenden?", MessageDialogStyle.AffirmativeAndNegative, settings) == MessageDialogResult.Negative)
			{
				return;
			}
			X3000.KillAllProcesses();
			settings.AffirmativeButtonText = "OK";
			settings.AnimateShow = false;
			settings.AnimateHide = true;
			await _dialogCoordinator.ShowMessageAsync(this, "PELRIVEX X3000 - Stop", "Alle PELRIVEX X3000 Anwendungen wurden beendet", MessageDialogStyle.Affirmative, settings);
		}

		/// <summary>
		/// Shows an indeterminate progress dialog while the app stops. A stop failure is logged and
		/// shown in a second dialog, and the finally block closes the progress dialog either way.
		/// </summary>
		private async void stopCustomApplication(object obj)
		{
			if (obj == null)
			{
				return;
			}
			CustomAppDetailsItem caller = obj as CustomAppDetailsItem;
			if (caller == null)
			{
				return;
			}
			MetroDialogSettings settings = new MetroDialogSettings
			{
				AnimateShow = false
			};
			ProgressDialogController controller = await _dialogCoordinator.ShowProgressAsync(this, "Application/Service - Stop", "Bitte warten, " + caller.Name + " wird beendet", false, settings);
			controller.SetIndeterminate();
			try
			{
				await Task.Factory.StartNew(async delegate
				{
					try
					{
						await caller.Stop();
					}
					catch (Exception ex)
					{
						logger.Error(ex, caller.Name + " konnte nicht beendet werden");
						await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", caller.Name + " konnte nicht beendet werden" + Environment.NewLine + "Fehler: " + ex.Message, MessageDialogStyle.Affirmative, null);
					}
				}).Unwrap();
			}
			finally
			{
				await controller.CloseAsync();
			}
		}

		/// <summary>
		/// Follows the same flow as stopCustomApplication, but calls Start and uses the start
		/// wording.
		/// </summary>
		private async void startCustomApplication(object obj)
		{
			if (obj == null)
			{
				return;
			}
			CustomAppDetailsItem caller = obj as CustomAppDetailsItem;
			if (caller == null)
			{
				return;
			}
			MetroDialogSettings settings = new MetroDialogSettings
			{
				AnimateShow = false
			};
			ProgressDialogController controller = await _dialogCoordinator.ShowProgressAsync(this, "Application/Service - Start", "Bitte warten, " + caller.Name + " wird gestartet", false, settings);
			controller.SetIndeterminate();
			try
			{
				await Task.Factory.StartNew(async delegate
				{
					try
					{
						await caller.Start();
					}
					catch (Exception ex)
					{
						logger.Error(ex, caller.Name + " konnte nicht gestartet werden");
						await _dialogCoordinator.ShowMessageAsync(this, "Warnung!", caller.Name + " konnte nicht gestartet werden" + Environment.NewLine + "Fehler: " + ex.Message, MessageDialogStyle.Affirmative, null);
					}
				}).Unwrap();
			}
			finally
			{
				await controller.CloseAsync();
			}
		}

		/// <summary>
		/// Wires the commands this view model handles. Only Start all and End all carry a
		/// can-execute check.
		/// </summary>
		private void setupCommand()
		{
			DashboardWindowLoadedCmd = new RelayCommand(dashboardWindowLoaded);
			DashboardWindowUnloadedCmd = new RelayCommand(dashboardWindowUnloaded);
			StartSingleCmd = new RelayCommand(startSingle);
			EndSingleCmd = new RelayCommand(endSingle);
			StartAllCmd = new RelayCommand(startAll, canStartAll);
			EndAllCmd = new RelayCommand(endAll, canEndAll);
			StartCustomApplicationCmd = new RelayCommand(startCustomApplication);
			StopCustomApplicationCmd = new RelayCommand(stopCustomApplication);
		}

		/// <summary>
		/// Rebuilds both lists from the current settings by assigning new collections, which raises
		/// PropertyChanged for the bound views. Modules are taken for every host, while custom
		/// applications are taken only for this host and only when active. A null list in settings
		/// leaves its collection empty after the Clear.
		/// </summary>
		private void setupView()
		{
			ModulItems.Clear();
			CustomAppDetailsItems.Clear();
			Kassenverzeichnis = _settings.Freigabeverzeichnis;
			if (_settings.ModulItems != null)
			{
				ModulItems = new ObservableCollection<ModulModel>(_settings.ModulItems.ToList());
			}
			if (_settings.CustomAppItems != null)
			{
				CustomAppDetailsItems = new ObservableCollection<CustomAppDetailsItem>(from app in _settings.CustomAppItems
					where app.HostName?.ToLower() == Environment.MachineName.ToLower() && app.IsActive
					select app);
			}
		}

		public void StartUpdatingView()
		{
			// The IsEnabled check makes repeated Loaded commands start the timer and log only
			// once.
			if (!_dispatcherTimer.IsEnabled)
			{
				_dispatcherTimer.Start();
				logger.Info("Dashboard-Timer gestartet, Intervall: " + _dispatcherTimer.Interval.Seconds + "s");
			}
		}

		public void StopUpdatingView()
		{
			if (_dispatcherTimer.IsEnabled)
			{
				_dispatcherTimer.Stop();
				logger.Info("Dashboard-Timer gestoppt");
			}
		}

		private async void dispatcherTimer_Tick(object sender, EventArgs e)
		{
			// Nothing is scanned before setupView has set the directory.
			if (_kassenverzeichnis == null)
			{
				return;
			}
			// refreshView polls this flag so the collections are not replaced while this loop is
			// enumerating them across awaits. The loop runs over a copy, since a new Loaded event
			// clears ModulItems without waiting for the flag.
			_timerIsBusy = true;
			if (ModulItems != null)
			{
				IEnumerable<ModulModel> items = ModulItems;
				if (IsFilter)
				{
					items = items.Where((ModulModel m) => m.MachineName?.ToLower() == _machineName);
				}
				foreach (ModulModel item in items.ToList())
				{
					// Offline mode uses the fixed local path. If PRSTARTDirectory equals
					// Kassenverzeichnis, Freigabeverzeichnis is used instead; otherwise
					// PRSTARTDirectory itself is used.
					string prStartFilePath;
					if (ConfigurationContainer.Instance.IsOffline)
					{
						prStartFilePath = "C:\\Kasseoff";
					}
					else if (_settings.PRSTARTDirectory == _settings.Kassenverzeichnis)
					{
						prStartFilePath = _settings.Freigabeverzeichnis;
					}
					else
					{
						prStartFilePath = _settings.PRSTARTDirectory;
					}
					prStartFilePath = prStartFilePath + "\\" + item.GetPRSTARTFilename();
					// The existence check runs on a pool thread, so a slow network path does not
					// hold the dispatcher while it is awaited.
					if (await Task.Factory.StartNew(() => NetworkFile.Exists(prStartFilePath)))
					{
						// A file that deletes counts as not running. A delete that throws
						// IOException counts as running, and any other exception counts as not
						// running. A missing file also means not running, so Run is true only on
						// ticks where the file exists and deleting it throws IOException.
						try
						{
							File.Delete(prStartFilePath);
							item.Run = false;
						}
						catch (IOException)
						{
							item.Run = true;
						}
						catch
						{
							item.Run = false;
						}
					}
					else
					{
						item.Run = false;
					}
				}
			}
			_timerIsBusy = false;
		}

		/// <summary>
		/// Rebuilds the view on the application dispatcher. Invoke returns once the async delegate
		/// reaches its first await, so setupView may run later. The delegate checks _timerIsBusy,
		/// sleeping 10 ms on a pool thread between checks, until it clears. Exceptions thrown
		/// during Invoke are swallowed, and without a running application nothing happens.
		/// </summary>
		internal void refreshView(object sender, EventArgs e)
		{
			if (System.Windows.Application.Current == null)
			{
				return;
			}
			try
			{
				System.Windows.Application.Current.Dispatcher.Invoke((Action)(async delegate
				{
					while (_timerIsBusy)
					{
						await Task.Factory.StartNew(delegate
						{
							Thread.Sleep(10);
						});
					}
					setupView();
				}), new object[0]);
			}
			catch
			{
			}
		}
	}
}
