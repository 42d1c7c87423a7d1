/*
 * Supplies an about view with the running assembly's version string and a window-loaded command
 * that writes a marker line to the shared log. The constructor stores the dialog coordinator and
 * builds the command right away, so AboutWindowLoadedCmd is set before a binding can read it.
 */
using System;
using NLog;
using System.Windows;
using System.Windows.Controls;
using X3000_ControlCenterCommon;
using System.Security.Permissions;
using System.Security.AccessControl;
using MahApps.Metro.Controls.Dialogs;
using X3000ControlCenterClient;

namespace X3000ControlCenterClient.ViewModel
{
    class AboutViewModel : MVVMBase
    {
        #region Constructor


        public AboutViewModel(IDialogCoordinator instance)
        {
            this._dialogCoordinator = instance;
            this.setupCommand();
        }


        #endregion

        #region properties
        /// <summary>
        /// Gets the version of the current x3000ControlCenter application
        /// </summary>
        public string ControlCenterVersion
        {
            get
            {
                return APP_VERSION;
            }
        }

        /// <summary>
        /// About window loaded command
        /// </summary>
        public RelayCommand AboutWindowLoadedCmd { get; set; }
        #endregion

        # region Methods
        /// <summary>
        /// The command parameter is ignored; the only effect is one Info entry.
        /// </summary>
        private void aboutWindowLoaded(object obj)
        {
            logger.Info("****About*******");
        }

        private void setupCommand()
        {
            // RelayCommand routes Execute to aboutWindowLoaded.
            this.AboutWindowLoadedCmd = new RelayCommand(this.aboutWindowLoaded);
        }

        #endregion

        #region Fields
        //System property is used to get the current version of the x3000ControlCenter application
        private static readonly string APP_VERSION = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// A static named logger shared by every instance, so NLog rules for that name apply to
        /// these entries.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("ControlCenterLogger");
        private IDialogCoordinator _dialogCoordinator;
        #endregion
    }
}
