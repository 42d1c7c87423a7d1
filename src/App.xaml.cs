using System;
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
        private const string INSTANCE_NAME = "X3000ControlCenterClient";
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ControlCenterLogger");
        private static Mutex _instanceMutex;
        private static NamedPipeServerStream _pipeServer;
        private static bool _isReleased;

        internal event EventHandler<SecondInstanceStartedEventArgs> SecondInstanceStarted;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool isFirstInstance;
            try
            {
                _instanceMutex = new Mutex(true, @"Global\" + INSTANCE_NAME, out isFirstInstance);
            }
            catch (UnauthorizedAccessException)
            {
                // Der laufende Client wurde als Administrator gestartet.
                isFirstInstance = false;
            }
            if (!isFirstInstance)
            {
                handOverArguments(e.Args);
                Shutdown();
                return;
            }

            new Thread(listenForSecondInstances) { IsBackground = true }.Start();

            MainWindow window = new MainWindow();
            MainViewModel viewModel = new MainViewModel(e.Args, window);
            window.DataContext = viewModel;
            window.Loaded += viewModel.MainWindow_Loaded;
            window.Closing += viewModel.MainWindow_Closing;
            viewModel.OnHamburgerMenuSelectionChanged += window.ShowSelectedPage;
            SecondInstanceStarted += viewModel.ProcessCommandLine;
            window.Show();
        }

        /// <summary>
        /// Gibt die Einzelinstanz frei, damit ein neu gestarteter Client nicht als zweite Instanz gilt.
        /// </summary>
        internal static void ReleaseSingleInstance()
        {
            _isReleased = true;
            _pipeServer?.Dispose();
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
                    client.Connect(10000);
                    using (StreamWriter writer = new StreamWriter(client))
                    {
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
            // Auch ein Client ohne Administratorrechte darf einem erhöht laufenden Client Argumente übergeben.
            PipeSecurity security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));

            while (!_isReleased)
            {
                try
                {
                    using (_pipeServer = new NamedPipeServerStream(INSTANCE_NAME, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security))
                    {
                        _pipeServer.WaitForConnection();
                        string[] args = new StreamReader(_pipeServer).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        Dispatcher.BeginInvoke(new Action(() => SecondInstanceStarted?.Invoke(this, new SecondInstanceStartedEventArgs(args))));
                    }
                }
                catch (Exception ex)
                {
                    if (!_isReleased)
                        logger.Error(ex, "Fehler beim Empfang der Argumente einer zweiten Instanz");
                }
            }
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
