// Stand-in for MahApps.Metro.IconPacks: replaces PackIconMaterial and the icon kinds the client uses.
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        Home,
        Rocket,
        Cog,
        Information
    }

    /// <summary>An icon placeholder that only remembers which icon was asked for.</summary>
    public class PackIconMaterial : Control
    {
        public PackIconMaterialKind Kind { get; set; }
    }
}
