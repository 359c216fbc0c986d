/*
 * Shows the setup form, either live or, with --preview, frozen at one stage. RunEmbeddedPowerShell
 * writes the Install.ps1 resource into a fresh temporary folder and starts powershell.exe on it,
 * with switches built from its flags. It forwards well-formed PROGRESS lines to the caller's
 * callback and gathers stderr into the error text. It returns the script's exit code, or -1 if
 * anything throws, and deletes the temporary folder in every case.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace DriftSnipInstaller {
    static class Program {
        [STAThread]
        internal static void Main(string[] args) {
            // --preview <stage> [percent] [status] [hover id] shows one still frame.
            if (args.Length >= 2 && args[0] == "--preview") {
                var preview = new MagDeckSetupForm(true);
                // Stage names match without regard to case, so "installing" works; an unknown name
                // makes Enum.Parse throw. The percent is parsed with the invariant culture, so
                // "42.5" is accepted and "42,5" is not.
                preview.SetPreviewState(
                    (InstallStage)Enum.Parse(typeof(InstallStage), args[1], true),
                    args.Length > 2 ? float.Parse(args[2], CultureInfo.InvariantCulture) : 0f,
                    args.Length > 3 ? args[3] : "",
                    args.Length > 4 ? args[4] : "");
                Application.Run(preview);
                // Returning here keeps the live form from opening after the preview window closes.
                return;
            }
            Application.Run(new MagDeckSetupForm(false));
        }

        /// <summary>
        /// Runs the embedded Install.ps1 with PowerShell. The script reports each step as a
        /// "PROGRESS|pct|label" line on stdout and a failure as its plain message on stderr.
        /// </summary>
        internal static int RunEmbeddedPowerShell(string installDir, bool noContextMenu, bool noShortcuts,
                                                  bool showWindow, bool noProfile, bool autoStart,
                                                  bool bypassExecutionPolicy, Action<float, string> progress,
                                                  out string error) {
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // and two setups running at once never share a script file.
            string tempDir = Path.Combine(Path.GetTempPath(), "DriftSnipSetup-" + Guid.NewGuid().ToString("N"));
            try {
                Directory.CreateDirectory(tempDir);
                string script = Path.Combine(tempDir, "Install.ps1");
                using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("Install.ps1"))
                using (var file = File.Create(script))
                    res.CopyTo(file);

                // The payload ships in payload\ beside the setup program.
                string payloadDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload");
                var args = new StringBuilder();
                if (noProfile) args.Append("-NoProfile ");
                if (bypassExecutionPolicy) args.Append("-ExecutionPolicy Bypass ");
                // PowerShell passes everything after -File to the script, so its own switches must
                // be appended before this. The quotes keep paths with spaces, such as "Local App
                // Data", in one piece.
                args.Append("-File \"" + script + "\" -InstallDir \"" + installDir + "\" -PayloadDir \"" + payloadDir + "\"");
                if (noContextMenu) args.Append(" -NoContextMenu");
                if (noShortcuts) args.Append(" -NoShortcuts");
                if (autoStart) args.Append(" -AutoStart");

                // The error handler runs on another thread while this one waits, so every access
                // to the builder is locked.
                var stderr = new StringBuilder();
                using (var ps = new Process()) {
                    ps.StartInfo = new ProcessStartInfo("powershell.exe", args.ToString()) {
                        UseShellExecute = false,
                        CreateNoWindow = !showWindow,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    ps.OutputDataReceived += (s, e) => {
                        // Lines other than progress reports (pip's output, say) are not shown.
                        string[] parts = e.Data == null ? null : e.Data.Split(new[] { '|' }, 3);
                        float pct;
                        // A line whose percent does not parse is dropped rather than sent on, and
                        // the callback runs on the output-reading thread.
                        if (parts != null && parts.Length == 3 && parts[0] == "PROGRESS"
                            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pct))
                            progress(pct, parts[2]);
                    };
                    ps.ErrorDataReceived += (s, e) => {
                        if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data);
                    };
                    ps.Start();
                    // Both streams are read asynchronously, so a full pipe on either one cannot
                    // stall the script.
                    ps.BeginOutputReadLine();
                    ps.BeginErrorReadLine();
                    // With no timeout, WaitForExit also waits for the redirected streams to end,
                    // so every stderr line has been appended before it is read below.
                    ps.WaitForExit();
                    lock (stderr) error = stderr.ToString().Trim();
                    return ps.ExitCode;
                }
            } catch (Exception ex) {
                // PowerShell missing or the temporary folder unwritable: the form shows this.
                error = ex.Message;
                // Returning -1 marks a setup that never produced a script exit code, and the error
                // holds the exception text.
                return -1;
            } finally {
                // Cleanup failures are swallowed so they cannot replace the result being returned.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }
    }
}
