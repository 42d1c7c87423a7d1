/*
 * Starts the WPF client as a single instance per PC. The first process owns a global mutex and
 * listens on a named pipe on a background thread. A later process finds the mutex taken, writes
 * its arguments to the pipe and shuts down. Received arguments go to the UI thread and are queued
 * until the first menu item is selected after loading; then they are raised as
 * SecondInstanceStarted. ReleaseSingleInstance ends the listener and frees the mutex, so a
 * restarted client becomes the new first instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace X3000ControlCenterClient
{
    /// <summary>
    /// Start des Clients. Je PC läuft ein Client: ein zweiter Start übergibt seine Argumente dem
    /// laufenden Client und beendet sich.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used as the mutex name, with the Global\ prefix so it is seen across logon sessions, and
        /// also as the pipe name.
        /// </summary>
        private const string INSTANCE_NAME = "X3000ControlCenterClient";
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ControlCenterLogger");
        private static Mutex _instanceMutex;
        private static NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Set by ReleaseSingleInstance. The listener checks it to stop its loop and to tell an
        /// expected disposal from a real error.
        /// </summary>
        private static bool _isReleased;
        // Argumente, die vor dem Ende von MainWindow_Loaded eintreffen; null, sobald der Client geladen ist.
        private List<string[]> _pendingArgs = new List<string[]>();

        internal event EventHandler<SecondInstanceStartedEventArgs> SecondInstanceStarted;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool isFirstInstance;
            try
            {
                // Because initiallyOwned is true, a mutex created here is owned by the UI thread
                // until ReleaseSingleInstance. If the mutex already exists, isFirstInstance is
                // false.
                _instanceMutex = new Mutex(true, @"Global\" + INSTANCE_NAME, out isFirstInstance);
            }
            catch (UnauthorizedAccessException)
            {
                // Der laufende Client wurde als Administrator gestartet.
                isFirstInstance = false;
            }
            if (!isFirstInstance)
            {
                // This process never shows a window; it only forwards its arguments.
                handOverArguments(e.Args);
                Shutdown();
                return;
            }

            // IsBackground keeps the listener thread from holding the process open at shutdown.
            new Thread(listenForSecondInstances) { IsBackground = true }.Start();

            MainWindow window = new MainWindow();
            MainViewModel viewModel = new MainViewModel(e.Args, window);
            window.DataContext = viewModel;
            window.Loaded += viewModel.MainWindow_Loaded;
            window.Closing += viewModel.MainWindow_Closing;
            // Handlers run in subscription order, so the page is shown before pending arguments
            // are handed on.
            viewModel.OnHamburgerMenuSelectionChanged += window.ShowSelectedPage;
            // MainWindow_Loaded wählt zuletzt den ersten Menüpunkt: dann sind die Einstellungen geladen.
            viewModel.OnHamburgerMenuSelectionChanged += (sender, args) =>
            {
                // Every later selection of index 0 also calls this, but the queue is handed on
                // only once, because afterwards it is null.
                if (viewModel.HamburgerMenuSelectedIndex == 0)
                    handOnPendingArguments();
            };
            SecondInstanceStarted += viewModel.ProcessCommandLine;
            window.Show();
        }

        /// <summary>
        /// Gibt die Einzelinstanz frei, damit ein neu gestarteter Client nicht als zweite Instanz gilt.
        /// </summary>
        internal static void ReleaseSingleInstance()
        {
            // The flag is set before the pipe is disposed, so the listener treats the resulting
            // exception as expected and leaves its loop.
            _isReleased = true;
            // Disposing the server stream aborts a pending WaitForConnection on the listener
            // thread.
            _pipeServer?.Dispose();
            // ReleaseMutex has to run on the thread that acquired the mutex in OnStartup;
            // otherwise it throws.
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
            _instanceMutex = null;
        }

        private static void handOverArguments(string[] args)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", INSTANCE_NAME, PipeDirection.Out))
                {
                    // Waits up to 10 s for the running client's listener. A timeout is logged, and
                    // the arguments are then lost.
                    client.Connect(10000);
                    using (StreamWriter writer = new StreamWriter(client))
                    {
                        // Arguments are joined with \n, and the receiver splits on \n and drops
                        // empty entries. Empty arguments and line breaks inside one argument
                        // therefore do not arrive unchanged. Disposing the writer flushes and
                        // closes the pipe, which ends the receiver's ReadToEnd.
                        writer.Write(string.Join("\n", args));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Argumente konnten nicht an den laufenden X3000ControlCenter-Client übergeben werden | Args: " + string.Join(" ", args));
            }
        }

        private void listenForSecondInstances()
        {
            // Auch ein Client ohne Administratorrechte darf einem erhöht laufenden Client Argumente übergeben,
            // aber nur von diesem PC aus.
            PipeSecurity security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // The owner gets FullControl, which includes creating the further instances of this
            // pipe that each loop iteration needs.
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Each iteration serves one client with a new server instance.
            while (!_isReleased)
            {
                try
                {
                    // Kept in the static field so ReleaseSingleInstance can dispose it from the UI
                    // thread.
                    using (_pipeServer = new NamedPipeServerStream(INSTANCE_NAME, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security))
                    {
                        _pipeServer.WaitForConnection();
                        // ReadToEnd returns once the client closes its end of the pipe.
                        string[] args = new StreamReader(_pipeServer).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        // BeginInvoke moves the handling to the UI thread, so _pendingArgs and the
                        // event handlers are only touched there.
                        Dispatcher.BeginInvoke(new Action(() => raiseSecondInstanceStarted(args)));
                    }
                }
                catch (Exception ex)
                {
                    if (!_isReleased)
                        logger.Error(ex, "Fehler beim Empfang der Argumente einer zweiten Instanz");
                }
            }
        }

        private void raiseSecondInstanceStarted(string[] args)
        {
            // Until loading has finished, arguments are queued in arrival order.
            if (_pendingArgs != null)
                _pendingArgs.Add(args);
            else
                SecondInstanceStarted?.Invoke(this, new SecondInstanceStartedEventArgs(args));
        }

        private void handOnPendingArguments()
        {
            if (_pendingArgs == null)
                return;

            List<string[]> pendingArgs = _pendingArgs;
            // Set to null before replaying, so raiseSecondInstanceStarted raises the event instead
            // of queuing the same arguments again.
            _pendingArgs = null;
            pendingArgs.ForEach(raiseSecondInstanceStarted);
        }
    }

    /// <summary>
    /// Die Argumente eines zweiten Starts des Clients.
    /// </summary>
    public class SecondInstanceStartedEventArgs : EventArgs
    {
        public SecondInstanceStartedEventArgs(string[] args)
        {
            Args = args;
        }

        public string[] Args { get; }
    }
}
