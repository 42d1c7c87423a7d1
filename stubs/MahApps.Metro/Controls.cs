// Stand-in for MahApps.Metro: replaces MetroWindow and HamburgerMenuIconItem from MahApps.Metro.Controls.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>A plain WPF window; the client's main window derives from it.</summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>One navigation entry: a label, an icon and the view shown for it (Tag).</summary>
    public class HamburgerMenuIconItem
    {
        public string Label { get; set; }

        public object Icon { get; set; }

        public object Tag { get; set; }
    }
}
