/*
 * View-model for one drive mapping line, whose properties notify bindings through MVVMBase.
 * Changing IsActive rewrites CommandText by adding or removing the rem prefix. The other fields
 * are stored as given.
 */
using System;

namespace X3000ControlCenterClient.Model.Extras
{
    /// <summary>
    /// Eine Zeile "net use" aus mapping.bat. Eine inaktive Zeile steht hinter "rem ": IsActive setzt
    /// oder entfernt dieses Präfix in CommandText.
    /// </summary>
    public class ServerMapping : MVVMBase
    {
        /// <summary>
        /// The trailing space is part of the prefix, and the check ignores case, so a line starting
        /// with REM also counts as inactive.
        /// </summary>
        private const string REM_PREFIX = "rem ";

        private bool _isActive;
        private string _commandText;
        private string _driveLetter;
        private string _serverName;
        private string _userName;
        private string _password;

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                // While CommandText is null, only the flag is stored. Setting CommandText later
                // does not add or remove the prefix, so CommandText has to be set before IsActive.
                if (_commandText != null)
                {
                    // For example, setting false turns net use X: ... into rem net use X: ..., and
                    // setting true again cuts off the first four characters. Setting the same
                    // value twice changes nothing, because the current prefix is checked first.
                    bool isRemarked = _commandText.StartsWith(REM_PREFIX, StringComparison.OrdinalIgnoreCase);
                    if (value && isRemarked)
                        CommandText = _commandText.Substring(REM_PREFIX.Length);
                    else if (!value && !isRemarked)
                        CommandText = REM_PREFIX + _commandText;
                }
                // Raised after any CommandText notification, so bindings see both changes.
                OnPropertyChanged("IsActive");
            }
        }

        public string CommandText
        {
            get { return _commandText; }
            set
            {
                _commandText = value;
                OnPropertyChanged("CommandText");
            }
        }

        /// <summary>
        /// DriveLetter, ServerName, UserName and Password are neither read from nor written into
        /// CommandText by this class.
        /// </summary>
        public string DriveLetter
        {
            get { return _driveLetter; }
            set
            {
                _driveLetter = value;
                OnPropertyChanged("DriveLetter");
            }
        }

        public string ServerName
        {
            get { return _serverName; }
            set
            {
                _serverName = value;
                OnPropertyChanged("ServerName");
            }
        }

        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }
    }
}
