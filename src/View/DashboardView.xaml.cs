/*
 * Code-behind that passes the control's Loaded and Unloaded events to the matching commands of a
 * DashboardViewModel in its DataContext, with a null parameter. Any other DataContext makes both
 * handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using X3000ControlCenterClient.ViewModel;

namespace X3000ControlCenterClient.View
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }

        private void DashboardView_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as DashboardViewModel)?.DashboardWindowLoadedCmd.Execute(null);
        }

        private void DashboardView_Unloaded(object sender, RoutedEventArgs e)
        {
            (DataContext as DashboardViewModel)?.DashboardWindowUnloadedCmd.Execute(null);
        }
    }
}
