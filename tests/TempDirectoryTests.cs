using System;
using System.IO;

namespace X3000ControlCenter.Tests
{
    /// <summary>
    /// A fresh folder for each test, removed afterwards.
    /// </summary>
    public abstract class TempDirectoryTests : IDisposable
    {
        protected readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Writes a file below the folder; its text is its relative path unless given.
        /// </summary>
        protected string file(string relativePath, string text = null)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text ?? relativePath);
            return path;
        }
    }
}
