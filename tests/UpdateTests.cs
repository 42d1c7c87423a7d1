/*
 * Checks Update.ControlCenterClient, which takes a zip path and works on the current directory.
 * The test builds a zip from a "neu" folder and switches to a client folder holding the old exe
 * and a stale .old file. It expects the old exe to become the .old file, replacing the stale one,
 * and the zip contents, subfolders included, to land in place. A missing zip must raise an
 * IOException.
 */
using System;
using System.IO;
using System.IO.Compression;
using X3000_ControlCenterUpdate;
using Xunit;

namespace X3000ControlCenter.Tests
{
    [Collection("Prozessweit")]
    public class UpdateTests : TempDirectoryTests
    {
        [Fact]
        public void ControlCenterClient_RenamesReplacedFileToOld_AndPutsNewFileInPlace()
        {
            file("neu/X3000ControlCenterClient.exe", "neu");
            file("neu/de/Texte.dll", "neu");
            string zip = Path.Combine(_dir, "X3000CCC.zip");
            ZipFile.CreateFromDirectory(Path.Combine(_dir, "neu"), zip);
            string exe = file("client/X3000ControlCenterClient.exe", "alt");
            file("client/X3000ControlCenterClient.exe.old", "vorige");

            string currentDir = Directory.GetCurrentDirectory();
            // The class runs in Prozessweit because the current directory is shared by every test
            // in the process.
            Directory.SetCurrentDirectory(Path.Combine(_dir, "client"));
            try
            {
                Update.ControlCenterClient(zip);
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDir);
            }

            Assert.Equal("neu", File.ReadAllText(exe));
            Assert.Equal("alt", File.ReadAllText(exe + ".old"));
            Assert.Equal("neu", File.ReadAllText(Path.Combine(_dir, "client", "de", "Texte.dll")));
        }

        [Fact]
        public void ControlCenterClient_Throws_WhenZipIsMissing()
        {
            Assert.ThrowsAny<IOException>(() => Update.ControlCenterClient(Path.Combine(_dir, "fehlt.zip")));
        }
    }
}
