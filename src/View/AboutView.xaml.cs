/*
 * Code-behind that runs the view model's load command once the control has loaded, if the
 * DataContext is an AboutViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using X3000ControlCenterClient.ViewModel;

namespace X3000ControlCenterClient.View
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void AboutView_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as AboutViewModel)?.AboutWindowLoadedCmd.Execute(null);
        }
    }
}
