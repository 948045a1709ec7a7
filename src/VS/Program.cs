/*
 * Shows a small fixed-size dialog and, once it is first shown, runs the installation on a worker
 * thread so the window stays responsive. Install first refuses if another setup process is
 * running. It then loads the embedded zip payload and checks its SHA-256 before anything is
 * extracted. The package goes into a fresh per-run folder under local app data, Python is made
 * available, and the packaged installer script runs. Its JSON result is turned into the message
 * the window shows. Progress lines from the worker are marshalled back to the UI thread through
 * BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("SelonaSetup.Tests")]

internal static class Program {
    /// <summary>
    /// Forwards to BootstrapCore.Require with a short failure code, which is the text shown to the
    /// user when setup stops.
    /// </summary>
    private static void Require(bool value, string code) { BootstrapCore.Require(value, code); }
    [STAThread]
    private static void Main(string[] args) {
        // The match is exact and case-sensitive, because Array.IndexOf uses default string
        // equality.
        bool automatic = Array.IndexOf(args, "/automatic") >= 0;
        var text = new SetupText { Dock = DockStyle.Fill, Text = "설치를 준비하고 있어요." };
        var window = new Form { Text = "셀로나 설치", ClientSize = new Size(420, 160), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        window.Controls.Add(text);
        window.Shown += async delegate {
            try {
                // Install runs off the UI thread, so each progress callback uses BeginInvoke to
                // set the label on the thread that owns it.
                text.Text = await Task.Run(() => Install(automatic, line => window.BeginInvoke((Action)(() => text.Text = line))));
                // Only a successful automatic run closes the window; after a failure the window
                // stays open so the failure code remains visible.
                if (automatic) window.Close();
            } catch (SetupFailure failure) { text.Text = "설치하지 못했어요.\n" + failure.Message; }
            catch { text.Text = "설치하지 못했어요.\nSETUP_FAILED"; }
        };
        Application.Run(window);
    }
    internal static async Task<string> Install(bool automatic, Action<string> progress) {
        // This check comes before any payload work, so a concurrent setup is refused without
        // touching the disk.
        Require(!BootstrapCore.SetupProcessStillRunning(), "SETUP_ALREADY_RUNNING");
        byte[] payload;
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Selona.Payload.zip")) using (var copy = new MemoryStream()) {
            // A missing resource reports PACKAGE_HASH, the same code as a digest mismatch, and the
            // check comes before CopyTo dereferences the stream.
            Require(input != null, "PACKAGE_HASH"); input.CopyTo(copy); payload = copy.ToArray();
        }
        Require(BootstrapCore.Hash(payload) == BootstrapConfig.PayloadSha256, "PACKAGE_HASH");
        // A 32-hex-digit GUID folder gives each run its own working area.
        string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANREVO", "setup-cache", Guid.NewGuid().ToString("N"));
        // Extract only accepts entries under PayloadFolder, so the package lands at
        // work/package/PayloadFolder, which is what the next line rebuilds.
        BootstrapCore.Extract(payload, Path.Combine(work, "package"), BootstrapConfig.PayloadFolder);
        string package = Path.Combine(work, "package", BootstrapConfig.PayloadFolder);
        BootstrapCore.ExtractShell(package);
        string python = await BootstrapCore.EnsurePython(work, progress);
        progress("셀로나를 설치하고 있어요.");
        string result = Path.Combine(work, "install-result.json");
        // -I runs Python in isolated mode and -B stops it writing .pyc files; both paths go
        // through Quote so spaces and quotes survive Windows command-line parsing.
        int exitCode = BootstrapCore.Run(python, "-I -B " + BootstrapCore.Quote(Path.Combine(package, "installer", "install.py")) + " --result " + BootstrapCore.Quote(result), package, 1800, true);
        // The result file is read whatever the exit code; CompletionMessage then cross-checks the
        // two, treating INSTALLED with a nonzero exit as invalid.
        string raw = File.ReadAllText(result);
        // Automatic runs also need the app to have launched and no repair to be pending, checked
        // before the message is built.
        if (automatic) BootstrapCore.RequireAutomaticCompletion(raw, exitCode);
        string message = BootstrapCore.CompletionMessage(raw, exitCode);
        // Cleanup runs only after a successful message, so any earlier failure leaves the setup
        // cache in place.
        BootstrapCore.CleanupSetupCache(work);
        return message;
    }
}
