/*
 * Tests module start, lock-file naming, process killing, custom application start and stop, batch
 * exit codes, offline client copying, and desktop shortcut creation and deletion. They use real
 * processes and files in the per-test folder that TempDirectoryTests provides. Small shell scripts
 * written by script act as the programs, and the tests poll for the files or exit codes those
 * scripts leave. The class runs alone in the Prozessweit collection because it changes HOME and
 * XDG_CONFIG_HOME and ends processes by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IWshRuntimeLibrary;
using X3000_ControlCenterCommon;
using X3000_ControlCenterFunction;
using X3000_ControlCenterFunction.Extensions;
using Xunit;
using File = System.IO.File;

namespace X3000ControlCenter.Tests
{
    /// <summary>
    /// Tests that change process-wide state (current directory, HOME, processes by name) run alone.
    /// </summary>
    [CollectionDefinition("Prozessweit", DisableParallelization = true)]
    public class ProcessWideCollection
    {
    }

    [Collection("Prozessweit")]
    public class FunctionTests : TempDirectoryTests
    {
        /// <summary>
        /// The file gets a #!/bin/sh line, so the shell runs it whatever its name or extension.
        /// </summary>
        private string script(string name, string body)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            if (!OperatingSystem.IsWindows())
            {
                // Without the owner execute bit, starting the file directly fails on Unix.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            return path;
        }

        [Fact]
        public void Start_RunsProgramFromDir_WithWsNrAndDirAsWorkingDirectory()
        {
            // The argument goes to a temporary file that is then renamed, so args.txt only appears
            // once it is complete. Because the paths are relative, args.txt appearing in _dir
            // shows that Start used _dir as the working directory.
            script("KASSE.exe", "echo \"$1\" > args.tmp && mv args.tmp args.txt");

            new ModulModel { ModulTyp = ModulTyp.KASSE, WsNr = "001" }.Start(_dir);

            string args = Path.Combine(_dir, "args.txt");
            // Start does not wait for the program, so the test polls for up to 30 seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(args), TimeSpan.FromSeconds(30)));
            Assert.Equal("001", File.ReadAllText(args).Trim());
        }

        [Fact]
        public void GetPRSTARTFilename_IsFormedLikeTheClientsLockFile()
        {
            // Example: KASSE and "001" give "PRSTART" + "KASSE" + "001" + ".lock".
            Assert.Equal("PRSTARTKASSE001.lock", new ModulModel { ModulTyp = ModulTyp.KASSE, WsNr = "001" }.GetPRSTARTFilename());
        }

        [Fact]
        public void KillAllProcesses_EndsRunningModuleProgram()
        {
            // Under Windows the process of KASSE.exe is named KASSE; here a program file named KASSE gives that name.
            using var process = Process.Start(new ProcessStartInfo(script("KASSE", "read line")) { RedirectStandardInput = true });
            // The script blocks on "read line", and nothing is ever written to its redirected
            // input, so it only ends when it is killed; finally ends it if KillAllProcesses missed
            // it.
            try
            {
                X3000.KillAllProcesses();

                // WaitForExit returns false if the process is still running after 30 seconds.
                Assert.True(process.WaitForExit(30000));
            }
            finally
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        [Fact]
        public async Task CustomApplication_StartRunsItsProgramInItsFolder_AndStopEndsIt()
        {
            // The script creates started.txt in its working directory and then loops forever, so
            // started.txt in _dir shows that Start ran it in its own folder.
            var app = new CustomAppDetailsItem { Name = "Kundendisplay", Type = CustomAppType.Application, FilePath = script("kundendisplay", "touch started.txt\nwhile true; do sleep 0.1; done") };

            await app.Start();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(_dir, "started.txt")), TimeSpan.FromSeconds(30)));

            await app.Stop();
            // The process is named after the script file, so none remaining under that name means
            // Stop ended it.
            Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("kundendisplay").Length == 0, TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void BatFileRun_ReturnsExitCode()
        {
            // Run is expected to return the process exit code, here 3.
            Assert.Equal(3, new BatFile(script("setup.bat", "exit 3")).Run());
        }

        [Fact]
        public void ClientWKCSetup_CopiesProgramFiles_WithoutLockAndBewFiles()
        {
            // file writes each relative path as the file's text, so the copied text below proves
            // the copy came from share.
            file("share/KASSE.exe");
            file("share/daten/artikel.dat");
            file("share/PRSTARTKASSE001.lock");
            file("share/start001.bew");

            Assert.True(X3000.ClientWKCSetup(Path.Combine(_dir, "share"), Path.Combine(_dir, "offline")));

            Assert.Equal("share/KASSE.exe", File.ReadAllText(Path.Combine(_dir, "offline", "KASSE.exe")));
            Assert.True(File.Exists(Path.Combine(_dir, "offline", "daten", "artikel.dat")));
            Assert.False(File.Exists(Path.Combine(_dir, "offline", "PRSTARTKASSE001.lock")));
            Assert.False(File.Exists(Path.Combine(_dir, "offline", "start001.bew")));
        }

        [Fact]
        public void ClientWKCSetup_ReturnsFalse_WhenAFileCannotBeCopied()
        {
            file("share/KASSE.exe");
            // A directory with the exe's name blocks writing that file; ClientWKCSetup must then
            // return false rather than throw.
            Directory.CreateDirectory(Path.Combine(_dir, "offline", "KASSE.exe"));

            Assert.False(X3000.ClientWKCSetup(Path.Combine(_dir, "share"), Path.Combine(_dir, "offline")));
        }

        [Fact]
        public void CreateIcons_MakesDesktopShortcutForEachModule()
        {
            // The old values are restored in finally because environment variables are
            // process-wide.
            string home = Environment.GetEnvironmentVariable("HOME"), config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Directory.CreateDirectory(Path.Combine(_dir, "Desktop"));
            // With HOME and XDG_CONFIG_HOME inside _dir, the desktop resolves to _dir/Desktop and
            // the user's real desktop stays untouched.
            Environment.SetEnvironmentVariable("HOME", _dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, ".config"));
            try
            {
                // Each module keeps its default ModulTyp, and the shortcuts are expected as "KASSE
                // 001.lnk" and "KASSE 002.lnk".
                ControlCenter.CreateIcons(new[] { new ModulModel { WsNr = "001" }, new ModulModel { WsNr = "002" } }, "/srv/kasse");
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }

            foreach (string wsNr in new[] { "001", "002" })
            {
                // CreateShortcut on an existing .lnk loads it, so its saved fields can be read
                // back.
                var shortcut = new WshShell().CreateShortcut(Path.Combine(_dir, "Desktop", "KASSE " + wsNr + ".lnk"));
                Assert.Equal(Path.Combine("/srv/kasse", "KASSE.exe"), shortcut.TargetPath);
                Assert.Equal(wsNr, shortcut.Arguments);
                Assert.Equal("/srv/kasse", shortcut.WorkingDirectory);
            }
        }

        [Fact]
        public void DeleteShortcuts_RemovesOnlyShortcutsToTheExe()
        {
            var shell = new WshShell();
            // The client target differs from the name passed below in case and directory, so
            // deletion is expected to match the file name without regard to case.
            foreach (var (name, target) in new[] { ("client", "/opt/ccc/x3000controlcenterclient.EXE"), ("other", "/opt/ccc/Other.exe") })
            {
                var shortcut = shell.CreateShortcut(Path.Combine(_dir, name + ".lnk"));
                shortcut.TargetPath = target;
                shortcut.Save();
            }

            ControlCenter.DeleteShortcuts(_dir, "X3000ControlCenterClient.exe");

            Assert.False(File.Exists(Path.Combine(_dir, "client.lnk")));
            Assert.True(File.Exists(Path.Combine(_dir, "other.lnk")));
        }
    }
}
