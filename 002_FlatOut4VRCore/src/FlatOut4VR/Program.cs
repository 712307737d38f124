/*
 * Parses the arguments, picks a host (the real machine, or a sandbox under a root directory) and
 * then runs one of three modes: UI snapshot rendering, a headless run that prints to the console,
 * or the main window. The console is attached before the options are checked, so parse errors
 * reach the calling terminal. Exit code 91 means bad options or a failed host setup, 90 means a
 * guard violation, and otherwise the mode's own code is returned.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FlatOut4VR.Core;
using FlatOut4VR.Host;
using FlatOut4VR.Ui;

namespace FlatOut4VR;

static class Program
{
    /// <summary>
    /// Passing -1 attaches to the parent process's console, so this windowed program can write to
    /// the terminal that launched it.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    [STAThread]
    static int Main(string[] args)
    {
        Options? opt = Options.Parse(args, out string err);
        // Checks the raw args rather than opt, so the console is attached even when parsing fails
        // and the error below has to be shown.
        if (Array.Exists(args, a => a.Equals("--dry-run", StringComparison.OrdinalIgnoreCase) || a.Equals("--root", StringComparison.OrdinalIgnoreCase)))
            try { AttachConsole(-1); } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { } // best-effort, for CLI modes only
        if (opt == null) { Console.Error.WriteLine(err); return 91; }

        IHost host;
        try
        {
            // A GuardViolation from the sandbox constructor maps to 90, while any other setup
            // failure maps to 91.
            host = opt.Root == null ? new RealHost() : new SandboxHost(opt.Root, opt.NetDir);
        }
        catch (GuardViolation gv) { Console.Error.WriteLine(gv.Message); return 90; }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 91; }

        try
        {
            // Snapshot rendering of the UI against a sandbox root.
            if (opt.Root != null && opt.SnapshotDir != null)
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Needs both a root and a snapshot directory, and skips the mutex and elevation
                // checks.
                return Snapshots.Render(host, opt);
            }

            // Sandbox and dry-run modes run without a window.
            if (opt.Root != null || opt.DryRun)
                return new App(host, opt).RunHeadless(new HeadlessUi(Print, opt.Yes), Print);

            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Routes UI-thread exceptions to the handler below, which shows a warning instead of
            // ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
                MessageBox.Show("Something went wrong: " + e.Exception.GetBaseException().Message.TrimEnd('.') +
                    ". Close the game, GameLink and any program that has one of this package's files open, then run this again.",
                    "FlatOut 4 VR + Motion", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // The Local prefix makes the single-instance check per session; `using` holds the
            // mutex until Main returns.
            using var mutex = new Mutex(true, @"Local\EVROVO.FlatOut4VR", out bool fresh);
            if (!fresh)
            {
                MessageBox.Show("FlatOut 4 VR + Motion is already open.", "FlatOut 4 VR + Motion",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // The tool must not be started elevated.
            if (host.SelfElevated() && !host.ShellElevated())
            {
                MessageBox.Show("Please start this normally (double-click it, not 'Run as administrator').",
                    "FlatOut 4 VR + Motion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 9;
            }

            App app;
            // An InvalidDataException from App becomes an error dialog with exit code 5.
            try { app = new App(host, opt); }
            catch (InvalidDataException bad)
            {
                MessageBox.Show(bad.Message, "FlatOut 4 VR + Motion", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 5;
            }
            var main = new MainForm(app);
            Application.Run(main);
            return main.ExitCode;
        }
        catch (GuardViolation gv) { Console.Error.WriteLine("GUARD: " + gv.Message); return 90; }

        // Flushes after each line so the output appears promptly when redirected.
        void Print(string s) { Console.Out.WriteLine(s); Console.Out.Flush(); }
    }
}
