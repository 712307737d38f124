/*
 * Shows the installer's pages in a WinForms window. Open reads the state and facts, asks App which
 * job applies and builds that page with a few small layout helpers. Buttons start work through
 * Run, which disables the page's actions, runs the work on an STA thread, and comes back to the UI
 * thread to record the result and rebuild a page. The form is also the IUi the work reports
 * through: its calls move onto the UI thread and stop showing anything once closing the window
 * sets the cancelled flag. ExitCode and mode hold the outcome that FormClosed logs and flushes.
 */
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using FlatOut4VR.Core;

namespace FlatOut4VR.Ui;

/// <summary>
/// The program's window: the page App.RunHeadless would act on, and the IUi of the job a button
/// starts. Jobs run off the UI thread; everything they show comes back through BeginInvoke/Invoke.
/// </summary>
internal sealed class MainForm : Form, IUi
{
    /// <summary>
    /// Holds the code of the last job or message page, logged when the form closes.
    /// </summary>
    public int ExitCode { get; private set; }
    /// <summary>The page on show (its snapshot's file name).</summary>
    internal string Page { get; private set; } = "";

    private readonly App app;
    private readonly Panel body = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
    private readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Right, Width = 180, Height = 20 };
    /// <summary>
    /// Holds the controls Run disables during a job. NewPage clears the list and Button adds to it.
    /// </summary>
    private readonly List<Control> actions = new();
    /// <summary>
    /// NewPage sets this before any page builder adds to it.
    /// </summary>
    private FlowLayoutPanel page = null!;
    /// <summary>
    /// Null when nothing is installed; it is reloaded on every Open.
    /// </summary>
    private State? st;
    private Facts facts = null!;
    /// <summary>
    /// These are the Play page's light labels. NewPage resets them, so Lights does nothing on other
    /// pages.
    /// </summary>
    private Label? lightName;
    private Label[] lights = [];
    /// <summary>
    /// This is the name passed to Log.Flush. Open sets it from the job, and Run or Finish set it
    /// for a button's job.
    /// </summary>
    private string mode = "check";
    /// <summary>
    /// Set on the UI thread and read by the job thread through Cancelled, hence volatile.
    /// </summary>
    private volatile bool cancelled;
    /// <summary>
    /// True from Run until the result is handled. It is only touched on the UI thread.
    /// </summary>
    private bool busy;
    private const int TextWidth = 700, BottomHeight = 52;

    public MainForm(App app)
    {
        this.app = app;
        Text = Bundle.Title;
        ClientSize = new Size(760, 640);
        StartPosition = FormStartPosition.CenterScreen;
        // body is added before bottom, so WinForms docks bottom first and Fill takes the rest;
        // likewise, progress docks right before status fills.
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = BottomHeight, Padding = new Padding(12, 8, 12, 12) };
        bottom.Controls.Add(status);
        bottom.Controls.Add(progress);
        Controls.Add(body);
        Controls.Add(bottom);
        // A window closed while a job runs hides until the job has seen Cancelled and stopped, so
        // the log and the exit code are the job's own.
        FormClosing += (_, e) => { cancelled = true; if (busy) { e.Cancel = true; Hide(); } };
        // This runs only once no job is running, because FormClosing cancels the close while busy
        // and Run's completion calls Close again.
        FormClosed += (_, _) => { app.Log.Write($"exit code {ExitCode}"); app.Log.Flush(app.Paths, mode); };
        // --select, and --motion for the Play this window starts, are saved once it shows, as
        // RunHeadless saves them; a snapshot shows no window and runs no job.
        Shown += (_, _) => ChooseAsAsked();
        // The first page is built in the constructor, so Page and FullHeight are valid before the
        // form shows.
        Open();
    }

    /// <summary>The height that shows the whole page without scrolling.</summary>
    internal int FullHeight => page.PreferredSize.Height + body.Padding.Vertical + BottomHeight;

    // ---------------------------------------------------------------- pages

    /// <summary>The page this PC is at, in App.RunHeadlessInner's order. Reads only.</summary>
    internal void Open()
    {
        // A pending run overrides every other page until Recover has run.
        if (app.HasPending) { ShowPending(); return; }
        try { st = app.LoadState(); }
        catch (StateDamagedException e) { ShowMessage("damaged", e.Message, 10); return; }
        // The job Decide picks sets both the page and the mode; for example, Job.Play becomes
        // "play".
        var job = app.Decide(st);
        mode = job.ToString().ToLowerInvariant();
        app.Log.Write("job: " + mode);
        if (job == Job.RefuseNewer) { ShowMessage("newer", $"A newer version (v{st!.BundleVersion}) is already installed. This file is older; it was not used.", 8); return; }
        // Facts are gathered for every later page. A file in use shows the check page's message
        // with code 2.
        try { facts = Locator.Gather(app.Host, app.Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ShowMessage("check", App.FileInUse(e), 2); return; }
        // This check comes before any page that can change files, and stops with code 9.
        if (facts.LauncherElevatedAlone) { ShowMessage("check", "Please start this normally (double-click it, not 'Run as administrator').", 9); return; }
        // The pattern covers all four jobs. Each needs an installed state, and without one shows a
        // not-installed page with code 7.
        if (job is Job.Uninstall or Job.Play or Job.Select or Job.Ports && st is null)
        { ShowMessage(job == Job.Uninstall ? "uninstall" : "play", Bundle.Title + " is not installed.", 7); return; }
        switch (job)
        {
            case Job.Uninstall: ShowUninstall(); break;
            case Job.Ports: ShowPorts(); break;
            case Job.Play or Job.Select: ShowPlay(); break;
            // Every other job is a check-page mode, mapped to a Mode by App.ModeOf.
            default: ShowCheck(App.ModeOf(job)); break;
        }
    }

    private void ShowPending()
    {
        NewPage("pending", "An unfinished run");
        Say(App.PendingExplained);
        // After recovery, Open decides the next page afresh.
        page.Controls.Add(Button("Put the files back", () => Run("recover", () => app.Recover(this), _ => Open())));
    }

    internal void ShowMessage(string name, string message, int code)
    {
        NewPage(name, Bundle.Title);
        Say(message);
        // ExitCode is set even though no job runs, so closing from here exits with this code.
        ExitCode = code;
    }

    private void ShowCheck(Mode m)
    {
        // One installer makes, describes and applies the plan, so the plan shown is the plan Apply
        // receives.
        var installer = app.NewInstaller();
        Plan plan;
        try { plan = installer.MakePlan(facts, st, m); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ShowMessage("check", App.FileInUse(e), 2); return; }
        NewPage("check", m.ToString());
        var rows = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        foreach (var row in plan.Checks)
        {
            rows.Controls.Add(Line(row.Status, true, 110));
            rows.Controls.Add(Line(row.Label, false, 200));
            rows.Controls.Add(Line(row.Detail ?? "", false, 380));
        }
        page.Controls.Add(rows);
        foreach (var note in plan.Notes) Say(note);
        var described = installer.Describe(plan);
        foreach (var line in described) Say("• " + line);
        // go starts disabled and stays disabled when the plan is blocked or has nothing to do; its
        // click handler is attached only in the apply branch.
        var go = Button(m.ToString(), () => { });
        go.Enabled = false;
        if (plan.Blocked)
        {
            // Blockers give code 2, the same code as a file in use.
            ExitCode = 2;
            Say("Before this can go on:", true);
            foreach (var b in plan.Blockers) Say("• " + b);
        }
        // Describe says so itself, unless the plan keeps something (a tuned file) it lists.
        else if (plan.NothingToDo)
        {
            if (!described.Any(l => l.StartsWith("Everything is already in place", StringComparison.Ordinal)))
                Say("Everything is already in place. Nothing was changed.", true);
        }
        else
        {
            // The licence bytes are read once, both to display them and to hash them when the
            // licence is accepted.
            var eula = plan.LicenseRequired ? app.Payload.Get(Bundle.LicenseFile)?.Bytes() : null;
            var ticks = new List<CheckBox>();
            if (plan.LicenseRequired)
            {
                Say(Bundle.LicenseStatement);
                page.Controls.Add(new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(TextWidth, 180),
                    Text = Encoding.UTF8.GetString(eula ?? []).Replace("\r\n", "\n").Replace("\n", "\r\n"),
                });
                foreach (var t in Bundle.LicenseTicks)
                {
                    var tick = new CheckBox { Text = t, AutoSize = true };
                    // Each tick re-checks every box, so go is enabled only when all are ticked.
                    tick.CheckedChanged += (_, _) => go.Enabled = ticks.All(x => x.Checked);
                    ticks.Add(tick); actions.Add(tick); page.Controls.Add(tick);
                }
            }
            // With no licence there are no ticks, so go is enabled at once.
            go.Enabled = ticks.Count == 0;
            go.Click += (_, _) =>
            {
                // The record is made at the click, from the hash of the exact bytes shown.
                if (eula is not null) plan.LicenseAccepted = installer.LicenseRecordNow(Hash.Sha256(eula));
                // After the job, Repair mode is switched off and Open rebuilds the page from the
                // new state.
                Run(m.ToString().ToLowerInvariant(), () => installer.Apply(plan, facts, st, this), _ => { ResetRepair(); Open(); });
            };
        }
        // Back appears only in Repair mode and leaves it without applying anything.
        page.Controls.Add(app.Opt.Repair ? Row(go, Button("Back", () => { ResetRepair(); Open(); })) : go);
    }

    private void ShowPlay()
    {
        NewPage("play", Bundle.Title);
        Say(Bundle.Credit);
        Say(Bundle.Subtitle);
        var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        foreach (var m in MotionChoice.Programs) choice.Items.Add(MotionChoice.Name(m));
        var selected = MotionChoice.Selected(facts, st);
        // This is set before the handler is attached, so building the page saves nothing. A
        // program missing from Programs gives -1, meaning no selection.
        choice.SelectedIndex = Array.IndexOf(MotionChoice.Programs, selected);
        var reverting = false;
        choice.SelectedIndexChanged += (_, _) =>
        {
            // reverting stops the handler's own reset of SelectedIndex from calling Select again.
            if (reverting || choice.SelectedIndex < 0) return;
            // The save runs on the UI thread, not through Run, and its code becomes the exit code.
            Finish(app.Select(st!, facts, MotionChoice.Programs[choice.SelectedIndex]), "select");
            // A refused choice shows the one still in use.
            var now = Array.IndexOf(MotionChoice.Programs, MotionChoice.Selected(facts, st));
            reverting = true;
            choice.SelectedIndex = now;
            reverting = false;
            // Running, VR and motion compensation stay unknown until Play reports them.
            Lights(Player.LightName(MotionChoice.Selected(facts, st)), null, null, null);
        };
        actions.Add(choice);
        page.Controls.Add(Row(new Label { Text = "Motion program:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }, choice));

        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
        lightName = Line("", false, 120);
        grid.Controls.Add(lightName);
        grid.Controls.Add(Line("Game", false, 120));
        grid.Controls.Add(Line("Motion compensation", false, 160));
        // Light 0 sits under the program name, 1 under Game and 2 under Motion compensation,
        // matching Lights' running, vr and mc.
        lights = Enumerable.Range(0, 3).Select(_ => new Label { Size = new Size(110, 22), TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle }).ToArray();
        grid.Controls.AddRange(lights);
        page.Controls.Add(grid);
        Lights(Player.LightName(selected), null, null, null);

        var reset = new CheckBox { Text = "Reset to the standard settings", AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
        actions.Add(reset);
        // Play runs as a job with a new Player, and Open rebuilds the page afterwards.
        var play = Button("Play", () => Run("play", () => new Player(app.Host, app.Paths, app.Payload, app.Log, app.Opt).Play(st!, this), _ => Open()));
        // The reset box is read when Repair is clicked, not when the page is built.
        var repair = Button("Repair", () => OpenRepair(reset.Checked));
        page.Controls.Add(Row(play, repair, reset));
        page.Controls.Add(Row(Button("Ports", ShowPorts), Button("Uninstall", ShowUninstall)));
        Say(Bundle.Disclaimer);
    }

    internal void ShowPorts()
    {
        NewPage("ports", "Ports");
        var inUse = MotionPorts.InUse(st);
        // The boxes accept 1 to 65535 and start at the ports in use.
        NumericUpDown Box(int v) => new() { Minimum = 1, Maximum = 65535, Value = v, Width = 100 };
        var srs = Box(inUse.SimRacingStudio);
        var simHub = Box(inUse.LinkSimHub);
        foreach (var (name, box) in new[] { (Bundle.SrsName, srs), ("SimHub link", simHub) })
        {
            var l = Line(name, false, 180);
            l.MinimumSize = new Size(180, 0);
            page.Controls.Add(Row(l, box));
        }
        var save = Button("Save", () => Finish(app.SetPorts(st!, new MotionPorts { SimRacingStudio = (int)srs.Value, LinkSimHub = (int)simHub.Value }), "ports"));
        var standard = Button("Standard", () =>
        {
            // Saves an empty MotionPorts. Only on success (code 0) are the boxes set to Bundle's
            // standard ports.
            var r = app.SetPorts(st!, new MotionPorts());
            Finish(r, "ports");
            if (r.Code == 0) { srs.Value = Bundle.SrsApiPort; simHub.Value = Bundle.SimHubDirtPort; }
        });
        page.Controls.Add(Row(save, standard, Button("Back", ShowPlay)));
    }

    internal void ShowUninstall()
    {
        NewPage("uninstall", "Uninstall");
        // One Uninstaller describes, checks and runs, so its DeleteAtExit paths come from the same
        // run.
        var un = new Uninstaller(app.Host, app.Paths, app.Log, app.Payload);
        foreach (var line in un.Describe(st!)) Say("• " + line);
        var blockers = un.Blockers(facts, st!);
        if (blockers.Count > 0) Say("Before this can go on:", true);
        foreach (var b in blockers) Say("• " + b);
        var go = Button("Uninstall", () =>
        {
            if (!Ask($"Remove {Bundle.Title} from this PC?", "Uninstall", "Cancel")) return;
            // The game or GameLink may have started since the page opened: checked again, as
            // RunHeadless checks just before the run, and a blocked page shows why.
            facts = Locator.Gather(app.Host, app.Paths);
            // The page is rebuilt to show the new blockers with code 2, and the job does not
            // start.
            if (un.Blockers(facts, st!).Count > 0) { ShowUninstall(); ExitCode = 2; return; }
            Run("uninstall", () =>
            {
                var r = un.Run(st!, facts, this);
                // What remains is deleted once this process has ended, as RunHeadless does.
                if (un.DeleteAtExit is not null) app.Host.DeleteAfterExit(un.DeleteAtExit, un.DeleteAtExitFolder, un.DeleteAtExitParent);
                return r;
            }, r => ShowMessage("uninstall", r.Message, r.Code));
        });
        // The button is disabled while blockers exist, and the click checks them again anyway.
        go.Enabled = blockers.Count == 0;
        page.Controls.Add(Row(go, Button("Back", ShowPlay)));
    }

    /// <summary>
    /// The program --select or --motion names, saved with App.Select as the choice box saves it (a
    /// refusal shows App's message and its code), then the Play page with the choice in use.
    /// </summary>
    private void ChooseAsAsked()
    {
        // --select takes precedence over --motion. An unparsable value, a page other than Play, or
        // no state does nothing.
        var asked = MotionChoice.Parse(app.Opt.Select ?? app.Opt.Motion);
        if (asked is null || Page != "play" || st is null) return;
        // Saved once: a later Open shows the plain Play page, and the choice box's own choice stands.
        app.Opt.Select = null;
        app.Opt.Motion = "auto";
        // The choice is saved on the UI thread, as the choice box saves it; ShowPlay then shows
        // the program in use.
        Finish(app.Select(st, facts, asked.Value));
        ShowPlay();
    }

    /// <summary>The Play page's Repair goes to the check page in Repair mode.</summary>
    internal void OpenRepair(bool reset) { app.Opt.Repair = true; app.Opt.ResetTuned = reset; Open(); }

    /// <summary>
    /// Undoes OpenRepair's flags, so the next Open is an ordinary decision.
    /// </summary>
    private void ResetRepair() { app.Opt.Repair = false; app.Opt.ResetTuned = false; }

    // ---------------------------------------------------------------- jobs

    /// <summary>Runs a job off the UI thread with the page's buttons off, then shows its message.</summary>
    private void Run(string jobMode, Func<RunResult> work, Action<RunResult> then)
    {
        // While busy is set, FormClosing hides the window instead of closing it.
        busy = true;
        mode = jobMode;
        foreach (var c in actions) c.Enabled = false;
        status.Text = "";
        progress.Value = 0;
        // Exceptions from work are caught on the thread and rethrown on the UI thread with their
        // original stack.
        var t = new Thread(() =>
        {
            RunResult? r = null;
            Exception? error = null;
            try { r = work(); }
            catch (Exception e) { error = e; }
            // The window only hides while busy, so its handle still exists for BeginInvoke to post
            // to.
            BeginInvoke(new Action(() =>
            {
                busy = false;
                // An unexpected failure reaches the program's handler on the UI thread.
                if (error is not null) { if (cancelled) Close(); else Open(); ExceptionDispatchInfo.Capture(error).Throw(); }
                // A cancelled job's message is logged, not shown, and the window closes with the
                // job's code.
                if (cancelled) { ExitCode = r!.Code; app.Log.Write("MESSAGE: " + r.Message); Close(); return; }
                // Tell blocks until its box is closed, so then rebuilds the page only after the
                // user has read the message.
                Finish(r!);
                then(r!);
            }));
        });
        // Shortcuts go through COM on the real PC, as they would on the UI thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>A job's end: its code is the window's exit code, its message is logged and shown.</summary>
    private void Finish(RunResult r, string? jobMode = null)
    {
        // A given jobMode replaces mode; otherwise the running job's mode stands.
        mode = jobMode ?? mode;
        ExitCode = r.Code;
        app.Log.Write("MESSAGE: " + r.Message);
        Tell(r.Message);
    }

    // ---------------------------------------------------------------- IUi

    public void Status(string line) { app.Log.Write("STATUS: " + line); Post(() => status.Text = line); }
    /// <summary>
    /// Clamps the value to 0 to 100 (130 shows as 100), because ProgressBar rejects values outside
    /// its range.
    /// </summary>
    public void Progress(int percent) => Post(() => progress.Value = Math.Max(0, Math.Min(100, percent)));
    public bool Cancelled => cancelled;

    /// <summary>
    /// Once cancelled, Ask answers no without showing anything. Called from the job thread, it
    /// blocks until the user answers.
    /// </summary>
    public bool Ask(string message, string y, string n) => OnUi(() => !cancelled && AskBox(message, y, n));
    /// <summary>
    /// A cancelled form skips the box; the bool only gives OnUi a result to carry.
    /// </summary>
    public void Tell(string message) => OnUi(() => cancelled || MessageBox.Show(this, message, Bundle.Title) == DialogResult.OK);

    public string? ChooseFile(string title, string what) => OnUi(() =>
    {
        if (cancelled) return null;
        using var d = new OpenFileDialog { Title = title + " (" + what + ")", CheckFileExists = true };
        return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
    });

    /// <summary>
    /// Posted without waiting. On a page without lights, lightName is null and nothing changes.
    /// </summary>
    public void Lights(string? program, bool? running, bool? vr, bool? mc) => Post(() =>
    {
        if (lightName is null) return;
        lightName.Text = program ?? "No motion program";
        // With no program chosen, the first light shows ? whatever running says.
        bool?[] on = [program is null ? null : running, vr, mc];
        for (int i = 0; i < lights.Length; i++)
        {
            lights[i].Text = on[i] == true ? "on" : on[i] == false ? "off" : "?";
            lights[i].BackColor = on[i] == true ? Color.LightGreen : on[i] == false ? Color.Gainsboro : Color.Khaki;
        }
    });

    /// <summary>
    /// From another thread Post returns at once, while OnUi waits for the result.
    /// </summary>
    private void Post(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }
    /// <summary>
    /// Invoke blocks the job thread until the UI thread has run f.
    /// </summary>
    private T OnUi<T>(Func<T> f) => InvokeRequired ? (T)Invoke(f) : f();

    /// <summary>A message box whose two buttons carry the job's own words.</summary>
    private bool AskBox(string message, string y, string n)
    {
        using var d = new Form
        {
            Text = Bundle.Title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
        };
        var yes = new Button { Text = y, AutoSize = true, DialogResult = DialogResult.Yes };
        var no = new Button { Text = n, AutoSize = true, DialogResult = DialogResult.No };
        var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        flow.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 12) });
        flow.Controls.Add(Row(yes, no));
        d.Controls.Add(flow);
        // Enter answers yes, and Esc or closing the dialog answers no.
        d.AcceptButton = yes;
        d.CancelButton = no;
        return d.ShowDialog(this) == DialogResult.Yes;
    }

    // ---------------------------------------------------------------- building

    private void NewPage(string name, string heading)
    {
        Page = name;
        // Only this page's controls go into actions, so Run disables nothing left over from an
        // earlier page.
        actions.Clear();
        lightName = null;
        lights = [];
        body.Controls.Clear();
        page = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Location = new Point(12, 12) };
        body.Controls.Add(page);
        // The heading is the page's first label, enlarged to 14-point bold.
        Say(heading, true).Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
    }

    private Label Say(string text, bool bold = false)
    {
        var l = Line(text, bold, TextWidth);
        l.Margin = new Padding(0, 2, 0, 6);
        page.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// A MaximumSize height of 0 wraps the text at the given width and lets the label grow taller.
    /// </summary>
    private Label Line(string text, bool bold, int width) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(0, 2, 8, 2),
        Font = bold ? new Font(Font, FontStyle.Bold) : Font,
    };

    private Button Button(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(100, 28) };
        // Each button joins actions, so Run can disable it.
        b.Click += (_, _) => click();
        actions.Add(b);
        return b;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // With WrapContents off, the row stays on one line.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
        row.Controls.AddRange(controls);
        return row;
    }
}
