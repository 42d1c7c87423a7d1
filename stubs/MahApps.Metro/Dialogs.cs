// Stand-in for MahApps.Metro: replaces the dialog API of MahApps.Metro.Controls.Dialogs
// (DialogCoordinator, DialogManager, ProgressDialogController, settings and result types).
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// MahApps also defines a Canceled result and two auxiliary results, which do not exist here.
    /// </summary>
    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    /// <summary>
    /// MahApps also has styles with one or two auxiliary buttons, which do not exist here.
    /// </summary>
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Abbrechen";

        /// <summary>Accepted for compatibility; dialogs are not animated.</summary>
        public bool AnimateShow { get; set; } = true;

        /// <summary>Accepted for compatibility; dialogs are not animated.</summary>
        public bool AnimateHide { get; set; } = true;

        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Affirmative;
    }

    public interface IDialogCoordinator
    {
        Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null);

        Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null);

        Task<string> ShowInputAsync(object context, string title, string message, MetroDialogSettings settings = null);
    }

    /// <summary>Shows dialogs for a view model; they are owned by the application's main window.</summary>
    public class DialogCoordinator : IDialogCoordinator
    {
        public static IDialogCoordinator Instance { get; } = new DialogCoordinator();

        /// <summary>
        /// The context is ignored here, and the owner is the main window if it is loaded and
        /// visible. MahApps instead finds the window through the view that is registered for the
        /// context with DialogParticipation.
        /// </summary>
        public Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return DialogWindows.ShowMessage(null, title, message, style, settings);
        }

        public Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return DialogWindows.ShowProgress(null, title, message, isCancelable, settings);
        }

        public Task<string> ShowInputAsync(object context, string title, string message, MetroDialogSettings settings = null)
        {
            return DialogWindows.ShowInput(null, title, message, settings);
        }
    }

    /// <summary>Shows dialogs owned by a given window.</summary>
    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return DialogWindows.ShowMessage(window, title, message, style, settings);
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return DialogWindows.ShowProgress(window, title, message, isCancelable, settings);
        }
    }

    /// <summary>Controls an open progress window; every member may be called from any thread.</summary>
    public class ProgressDialogController
    {
        private readonly Window _window;
        private readonly TextBlock _message;
        private readonly ProgressBar _bar;
        private bool _closeRequested;
        private bool _closed;

        internal ProgressDialogController(Window window, TextBlock message, ProgressBar bar)
        {
            _window = window;
            _message = message;
            _bar = bar;
            // Only CloseAsync (or application shutdown) may close the window.
            _window.Closing += (s, e) => e.Cancel = !_closeRequested;
            _window.Closed += (s, e) => _closed = true;
        }

        /// <summary>Raised on the UI thread when the cancel button is pressed.</summary>
        public event EventHandler Canceled;

        /// <summary>
        /// MahApps' controller also has SetProgress, SetTitle, IsCanceled and a Closed event, which
        /// this class does not have.
        /// </summary>
        public void SetIndeterminate()
        {
            OnUiThread(() => _bar.IsIndeterminate = true);
        }

        public void SetMessage(string message)
        {
            OnUiThread(() => _message.Text = message);
        }

        public Task CloseAsync()
        {
            return _window.Dispatcher.InvokeAsync(() =>
            {
                if (_closed)
                {
                    return;
                }

                _closeRequested = true;
                _window.Close();
            }).Task;
        }

        internal void RaiseCanceled()
        {
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        private void OnUiThread(Action action)
        {
            if (_window.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _window.Dispatcher.InvokeAsync(action);
            }
        }
    }
}
