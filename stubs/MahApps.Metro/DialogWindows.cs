// Stand-in for MahApps.Metro: the shared implementation behind DialogCoordinator and DialogManager,
// replacing MahApps' in-window dialogs with small plain WPF windows built in code.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MahApps.Metro.Controls.Dialogs
{
    internal static class DialogWindows
    {
        private const string DefaultAffirmativeText = "OK";
        /// <summary>
        /// When no settings are given, the negative button reads Abbrechen here, while MahApps' own
        /// default text is Cancel.
        /// </summary>
        private const string DefaultNegativeText = "Abbrechen";

        private static int _openDialogs;

        internal static Task<MessageDialogResult> ShowMessage(Window preferredOwner, string title, string message,
            MessageDialogStyle style, MetroDialogSettings settings)
        {
            // Settings are read now, since callers may change the object once the dialog is open.
            string affirmativeText = settings?.AffirmativeButtonText ?? DefaultAffirmativeText;
            string negativeText = settings?.NegativeButtonText ?? DefaultNegativeText;
            bool focusNegative = settings != null && settings.DefaultButtonFocus == MessageDialogResult.Negative;
            bool withNegative = style == MessageDialogStyle.AffirmativeAndNegative;

            var answer = new TaskCompletionSource<MessageDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            RunOnUiThread(answer, () =>
            {
                // Closing by the window's X counts as the "no" answer when there is one.
                var result = withNegative ? MessageDialogResult.Negative : MessageDialogResult.Affirmative;
                var window = CreateWindow(title, message, out StackPanel body, out TextBlock _);
                var buttons = AddButtonRow(body);
                Button focus = AddButton(buttons, affirmativeText, () =>
                {
                    result = MessageDialogResult.Affirmative;
                    window.Close();
                });
                if (withNegative)
                {
                    var negative = AddButton(buttons, negativeText, () =>
                    {
                        result = MessageDialogResult.Negative;
                        window.Close();
                    });
                    if (focusNegative)
                    {
                        focus = negative;
                    }
                }

                window.Closed += (s, e) => answer.TrySetResult(result);
                Show(window, preferredOwner, focus);
            });
            return answer.Task;
        }

        internal static Task<ProgressDialogController> ShowProgress(Window preferredOwner, string title, string message,
            bool isCancelable, MetroDialogSettings settings)
        {
            string negativeText = settings?.NegativeButtonText ?? DefaultNegativeText;

            return UiDispatcher().InvokeAsync(() =>
            {
                var window = CreateWindow(title, message, out StackPanel body, out TextBlock messageText);
                var bar = new ProgressBar { Height = 16, Margin = new Thickness(0, 12, 0, 0) };
                body.Children.Add(bar);
                var controller = new ProgressDialogController(window, messageText, bar);
                if (isCancelable)
                {
                    Button cancel = null;
                    cancel = AddButton(AddButtonRow(body), negativeText, () =>
                    {
                        cancel.IsEnabled = false;
                        controller.RaiseCanceled();
                    });
                }

                Show(window, preferredOwner, null);
                return controller;
            }).Task;
        }

        internal static Task<string> ShowInput(Window preferredOwner, string title, string message, MetroDialogSettings settings)
        {
            string affirmativeText = settings?.AffirmativeButtonText ?? DefaultAffirmativeText;
            string negativeText = settings?.NegativeButtonText ?? DefaultNegativeText;

            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            RunOnUiThread(answer, () =>
            {
                string result = null;
                var window = CreateWindow(title, message, out StackPanel body, out TextBlock _);
                var input = new TextBox { Margin = new Thickness(0, 12, 0, 0) };
                body.Children.Add(input);
                var buttons = AddButtonRow(body);
                AddButton(buttons, affirmativeText, () =>
                {
                    result = input.Text;
                    window.Close();
                }).IsDefault = true;
                AddButton(buttons, negativeText, () =>
                {
                    result = null;
                    window.Close();
                });

                window.Closed += (s, e) => answer.TrySetResult(result);
                Show(window, preferredOwner, input);
            });
            return answer.Task;
        }

        private static Dispatcher UiDispatcher()
        {
            var application = Application.Current;
            if (application == null)
            {
                throw new InvalidOperationException("Dialogs need a running WPF application.");
            }

            return application.Dispatcher;
        }

        private static void RunOnUiThread<T>(TaskCompletionSource<T> answer, Action action)
        {
            UiDispatcher().InvokeAsync(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    answer.TrySetException(ex);
                }
            });
        }

        private static Window CreateWindow(string title, string message, out StackPanel body, out TextBlock messageText)
        {
            var application = Application.Current;
            var mainWindow = application.MainWindow;
            messageText = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
            body = new StackPanel { Margin = new Thickness(16) };
            body.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            body.Children.Add(messageText);

            var window = new Window
            {
                Title = title,
                Content = body,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 400,
                MaxWidth = 700,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };

            // WPF makes the first window created the main window; a dialog must never become it.
            if (application.MainWindow == window)
            {
                application.MainWindow = mainWindow;
            }

            return window;
        }

        private static StackPanel AddButtonRow(StackPanel body)
        {
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            body.Children.Add(buttons);
            return buttons;
        }

        private static Button AddButton(StackPanel buttons, string text, Action onClick)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 90,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(8, 0, 0, 0)
            };
            button.Click += (s, e) => onClick();
            buttons.Children.Add(button);
            return button;
        }

        private static void Show(Window window, Window preferredOwner, UIElement focus)
        {
            var owner = preferredOwner ?? Application.Current.MainWindow;
            if (owner != null && owner != window && owner.IsLoaded && owner.IsVisible)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // Like a dialog drawn over the window, an open dialog keeps the window itself from input.
                _openDialogs++;
                owner.IsEnabled = false;
                // Enabled again while closing, so that the window gets the activation back.
                window.Closing += (s, e) =>
                {
                    if (!e.Cancel && --_openDialogs == 0)
                    {
                        owner.IsEnabled = true;
                    }
                };
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            if (focus != null)
            {
                window.Loaded += (s, e) => focus.Focus();
            }

            window.Show();
        }
    }
}
