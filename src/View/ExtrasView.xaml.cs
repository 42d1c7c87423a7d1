/*
 * Code-behind that covers what the extras view's bindings cannot: each password change is handed
 * to the view model's command, and a PropertyChanged for ServerMapping clears the box. Loaded runs
 * the view model's load command.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using X3000ControlCenterClient.ViewModel;

namespace X3000ControlCenterClient.View
{
    public partial class ExtrasView : UserControl
    {
        public ExtrasView()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is ExtrasViewModel viewModel)
                    viewModel.PropertyChanged += ViewModel_PropertyChanged;
            };
        }

        private void ExtrasView_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ExtrasViewModel)?.ExtrasWindowLoadedCmd.Execute(null);
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property, so it cannot be bound, and the text
        /// goes over as the command parameter instead.
        /// </summary>
        private void PwBxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            (DataContext as ExtrasViewModel)?.PasswordChangedCmd.Execute(PwBxPassword.Password);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Nach dem Hinzufügen steht ein neues, leeres ServerMapping bereit.
            if (e.PropertyName == "ServerMapping")
                PwBxPassword.Clear();
        }
    }
}
