/*
 * Code-behind of the main window; it puts the page of the selected hamburger menu item into its
 * SelectedPage area.
 */
using MahApps.Metro.Controls;
using System;

namespace X3000ControlCenterClient
{
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Zeigt die Seite (Tag) des gewählten Menüpunkts; -1 zeigt keine.
        /// </summary>
        internal void ShowSelectedPage(object sender, EventArgs e)
        {
            // The sender has to be the MainViewModel; any other sender makes the cast throw.
            MainViewModel viewModel = (MainViewModel)sender;
            int index = viewModel.HamburgerMenuSelectedIndex;
            // An index outside the collection clears the page.
            SelectedPage.Content = index >= 0 && index < viewModel.HamburgerMenuIconItemCollection.Count
                ? viewModel.HamburgerMenuIconItemCollection[index].Tag
                : null;
        }
    }
}
