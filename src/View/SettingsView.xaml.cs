/*
 * Code-behind for the settings view that lets the register directory text box be edited only after
 * its edit button is clicked. The box is locked again when Save is clicked or when the box loses
 * focus. On load, the view hands off to the view model's loaded command.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using X3000ControlCenterClient.ViewModel;

namespace X3000ControlCenterClient.View
{
    /// <summary>
    /// Interaction logic for settingsview.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Enables the register directory text box for editing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnEditKassenverzeichnis_Click(object sender, RoutedEventArgs e)
        {
            this.TxtBxKassenverzeichnis.IsEnabled = true;
            // Focus is set only after enabling, because a disabled WPF control cannot take focus;
            // the LostFocus handler depends on the box holding focus to lock it again.
            this.TxtBxKassenverzeichnis.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            this.TxtBxKassenverzeichnis.IsEnabled = false;
        }

        /// <summary>
        /// The `as` cast with `?.` skips the command when DataContext is null or is not a
        /// SettingsViewModel.
        /// </summary>
        private void SettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as SettingsViewModel)?.SettingsWindowLoadedCmd.Execute(null);
        }

        private void TxtBxKassenverzeichnis_LostFocus(object sender, RoutedEventArgs e)
        {
            // Any loss of focus locks the box, not only a click on Save.
            this.TxtBxKassenverzeichnis.IsEnabled = false;
        }

    }
}
