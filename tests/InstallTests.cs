/*
 * Drives the embedded installer script and the setup window against a fresh temporary HOME. It
 * then checks the installed files and the folder tree under _host, where registry keys appear as
 * folders and their values as files. xUnit builds a new instance per test, so the constructor
 * redirects HOME and XDG_DATA_HOME before each test and Dispose restores them. Install maps "use"
 * options onto the script's "No" switches and records each reported percentage. The window test
 * reuses SetupWindowTests.RunProgram to start the form through Program.Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// InstallTests moves HOME and opens the window too, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriftSnipInstaller.Tests {
    // Runs the embedded Install.ps1 as the form does. Needs stubs/ first on PATH and pwsh and
    // Python 3 on PATH (see README); HOME points at a fresh folder, where the Windows
    // stand-in keeps its registry and special folders.
    public class InstallTests : IDisposable {
        readonly string _home = Path.Combine(Path.GetTempPath(), "DriftSnipTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these still hold the caller's
        /// values when they are captured.
        /// </summary>
        readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
        readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Progress arrives on the process-output thread, hence the lock when adding.
        /// </summary>
        readonly List<float> _reported = new List<float>();
        readonly string _host;

        public InstallTests() {
            Directory.CreateDirectory(_home);
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home); // the window's default folder
            _host = Path.Combine(_home, ".windows-stand-in");
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            // The variables are restored first, so a failed delete still leaves the environment as
            // it was.
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// The fixed arguments give a hidden window, -NoProfile and -ExecutionPolicy Bypass on
        /// every test run.
        /// </summary>
        int Install(string dir, bool useMenu, bool useShortcuts, bool useAutoStart, out string err) {
            return Program.RunEmbeddedPowerShell(dir, !useMenu, !useShortcuts, false, true, useAutoStart, true,
                (pct, label) => { lock (_reported) _reported.Add(pct); }, out err);
        }

        [Fact]
        public void InstallWithDefaultOptionsCopiesPayloadAndIntegrates() {
            string dir = Path.Combine(_home, "Local App Data", "DriftSnip");
            string err;
            Assert.Equal(0, Install(dir, true, true, false, out err));
            Assert.Equal("", err);
            // The script must report exactly these four steps, in this order, with no extra
            // PROGRESS lines.
            Assert.Equal(new float[] { 10, 35, 58, 84 }, _reported);
            Assert.True(File.Exists(Path.Combine(dir, "DriftSnip.pyw")));
            Assert.Contains("DriftSnip.pyw", File.ReadAllText(Path.Combine(dir, "DriftSnip.cmd")));
            string command = Path.Combine(_host, "HKCU", "Software", "Classes", "Directory", "Background",
                                          "shell", "DriftSnip", "command", "(default)");
            Assert.Contains(Path.Combine(dir, "DriftSnip.cmd"), File.ReadAllText(command));
            Assert.True(File.Exists(Path.Combine(_host, "Desktop", "Drift Snip.lnk")));
            Assert.True(File.Exists(Path.Combine(_host, "Programs", "Drift Snip.lnk")));
            // With autostart off, no Startup shortcut may appear.
            Assert.False(File.Exists(Path.Combine(_host, "Startup", "Drift Snip.lnk")));
        }

        [Fact]
        public void WindowRefusesToCloseUntilTheInstallEnds() {
            SetupWindowTests.RunProgram(new string[0], form => {
                // OnKeyDown is protected, so Enter is sent by reflection; the test then expects an
                // install into the folder under XDG_DATA_HOME.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { new KeyEventArgs(Keys.Enter) });
                // The timer keeps closing the window until the install lets it.
                var timer = new Timer { Interval = 200 };
                // RunProgram returns only once the form closes, so these repeated Close calls end
                // the test after the install allows it.
                timer.Tick += (s, e) => form.Close();
                timer.Start();
                form.Close(); // as Alt+F4 or the taskbar does
                Assert.False(form.IsDisposed, "the window closed mid-install");
            });
            // This runs after the window has closed, so the install must have finished.
            Assert.True(File.Exists(Path.Combine(_home, "DriftSnip", "DriftSnip.cmd")));
        }

        [Fact]
        public void OptionsTurnedAroundSkipMenuAndShortcutsButAddStartup() {
            string err;
            Assert.Equal(0, Install(Path.Combine(_home, "DriftSnip"), false, false, true, out err));
            // No Software folder at all means the script wrote no registry values.
            Assert.False(Directory.Exists(Path.Combine(_host, "HKCU", "Software")));
            Assert.False(File.Exists(Path.Combine(_host, "Desktop", "Drift Snip.lnk")));
            Assert.False(File.Exists(Path.Combine(_host, "Programs", "Drift Snip.lnk")));
            Assert.True(File.Exists(Path.Combine(_host, "Startup", "Drift Snip.lnk")));
        }

        [Fact]
        public void InstallDirThatIsAFileFailsWithThePlainMessage() {
            string dir = Path.Combine(_home, "DriftSnip");
            File.WriteAllText(dir, "in the way");
            string err;
            Assert.NotEqual(0, Install(dir, true, true, false, out err));
            // The whole trimmed stderr must equal this single line, so the script may print
            // nothing else on failure.
            Assert.Equal("An item with the specified name " + dir + " already exists.", err);
            // A failed install must leave the blocking file unchanged.
            Assert.Equal("in the way", File.ReadAllText(dir));
        }
    }
}
