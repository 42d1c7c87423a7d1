/*
 * Static pass-throughs to Directory.Exists and File.Exists, so existence checks of paths go
 * through one place.
 */
using System.IO;

namespace X3000_ControlCenterCommon
{
    public static class NetworkDirectory
    {
        public static bool Exists(string path) => Directory.Exists(path);
    }

    public static class NetworkFile
    {
        public static bool Exists(string path) => File.Exists(path);
    }
}
