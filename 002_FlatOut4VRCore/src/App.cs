using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// What the program does when opened, seen the same whether a window or the command line runs it.
/// Finds what is here, decides what to do, applies it, exits.
/// </summary>
internal sealed class App
{
    public readonly IHost Host;
    public readonly Options Opt;
    public readonly Paths Paths;
    public readonly Payload Payload;
    public readonly Log Log;

    // The sentences an unfinished run is shown with (the window's page and --dry-run's PLAN line),
    // named so the two cannot drift apart.
    public const string PendingExplained = "The last install, repair or update was stopped before it finished (the window was closed, or the PC stopped). Nothing is lost: this puts back every file it had changed, exactly as it was.";

    // The motion-ports pages' answers, and the nothing-to-do paths that give them.
    public const string PortsSavedMessage = "Ports saved. The next Play uses them.";
    public const string PortsStandardSavedMessage = "The standard ports are saved. The next Play uses them.";
    public const string PortsUnchangedMessage = "These ports are already the ones in use. Nothing was changed.";

    public App(IHost host, Options opt, Action<string>? echo = null)
    {
        Host = host;
        Opt = opt;
        Paths = Paths.From(host);
        // Payload files from a folder are only used in a sandbox.
        Payload = opt.PayloadDir is not null && host.IsSandbox ? Core.Payload.FromDir(host, Path.GetFullPath(opt.PayloadDir)) : Core.Payload.Embedded();
        Log = new Log(host, echo) { ExtraFile = opt.LogFile };
        // The first log line gives the version to three parts (for example 1.2.3), and a sandbox
        // run names its root so its log cannot pass for one from the real PC.
        Log.Write($"{Bundle.Title} v{Payload.Version.ToString(3)}" + (host.IsSandbox ? $" [sandbox {host.Root}]" : ""));
    }

    public State? LoadState() => State.Load(Host, Paths);
    /// <summary>
    /// The journal's existence alone marks an unfinished run; the headless run checks this before
    /// it loads the install record.
    /// </summary>
    public bool HasPending => TxJournal.Exists(Host, Paths);

    /// <summary>
    /// Puts back what an unfinished install, repair or update changed, before anything else runs.
    /// </summary>
    public RunResult Recover(IUi? ui)
    {
        // Facts are gathered first because the running-program check below needs the game and link
        // folders.
        Facts facts;
        try { facts = Locator.Gather(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new RunResult(2, FileInUse(e)); }
        TxJournal j;
        // A journal that cannot be read stops with code 6 and undoes nothing; the message points
        // to the backups folder instead.
        try { j = TxJournal.Load(Host, Paths, Log); }
        catch (InvalidDataException e) { return new RunResult(6, e.Message + $" Your saved copies are in {Paths.Backups}."); }
        // The check is told whether any undo step lies under a game-link folder, so only a
        // rollback that touches those folders waits for that program.
        var blocked = Installer.Running(facts, j.Steps.Any(s => TouchesGameLink(s.Target, facts)));
        if (blocked is not null)
            return new RunResult(2, "An earlier install did not finish, and its changes must be put back first. " + blocked + " Then run this again.");
        ui?.Status("Putting back what the unfinished run changed...");
        Log.Write($"recovering an unfinished {j.Header.Job} started {j.Header.StartedAt}: {j.Steps.Count} step(s) to undo");
        // The idle motion link is ended only when a step targets one of its paths, and before any
        // file is put back.
        if (j.Steps.Any(s => MotionLink.IsOurs(Paths, s.Target)))
            MotionLink.EndIdleOurs(Host, Paths, Log);
        var outcome = j.Rollback(Paths);
        if (outcome.Clean)
        {
            // Say what the run was: a repair or update interrupted before it finished reads as
            // itself, anything else as an install.
            var what = (j.Header.Job ?? "").ToLowerInvariant() is "repair" or "update" ? j.Header.Job!.ToLowerInvariant() : "install";
            return new RunResult(0, $"An earlier {what} was stopped before it finished. Everything it had changed was put back.");
        }
        // A partial rollback keeps code 6, lists every item that failed, and builds its advice
        // from the backup folder and the journal's path.
        return new RunResult(6, "An earlier install was stopped before it finished. Most of it was put back, but " + outcome.Failed.Count
            + " item(s) could not be yet: " + string.Join("; ", outcome.Failed) + ". " + outcome.Advice(j.Header.BackupDir, j.FilePath));
    }

    private bool TouchesGameLink(string? path, Facts f)
    {
        // The trailing separator keeps "C:\Game" from matching "C:\GameData"; case is ignored as
        // in Windows paths.
        bool Under(string? root) => Paths.Under(path, root);
        try { return Under(Paths.GameLinkData) || Under(f.GamePluginsDir) || Under(f.GameLinkDir); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
    }

    /// <summary>A file this program needs could not be read - closed, in use, or denied - and the
    /// run must say so in the program's own words rather than an error display.</summary>
    public static string FileInUse(Exception e) =>
        $"A file this program needs to read is in use or could not be read ({e.Message.TrimEnd('.')}). " +
        "Close the game, GameLink and any program that has that file open, then run this again. Nothing was changed.";

    /// <summary>Decides what this run does, from what the program is carrying and what the PC has.</summary>
    public Job Decide(State? st)
    {
        // Order matters: uninstall comes before the newer-version refusal, so an older copy of
        // this program can still remove a newer install.
        if (Opt.Uninstall) return Job.Uninstall;
        // An interrupted uninstall earns no looser treatment: the same confirmation stands.
        if (st?.UninstallIncomplete == true) return Job.Uninstall;
        // A newer record refuses every other switch before it is read.
        if (st is not null && st.Version > Payload.Version) return Job.RefuseNewer;
        if (Opt.Select is not null) return Job.Select;
        if (Opt.Ports is not null) return Job.Ports;
        if (Opt.Play) return Job.Play;
        // --repair and --install decide alike: no record installs, an older record updates, the
        // same version repairs.
        if (Opt.Repair) return st is null ? Job.Install : (st.Version < Payload.Version ? Job.Update : Job.Repair);
        if (Opt.Install) return st is null ? Job.Install : (st.Version < Payload.Version ? Job.Update : Job.Repair);
        if (st is null) return Job.Install;
        // With no switch, a current install plays and an older one updates first.
        return st.Version < Payload.Version ? Job.Update : Job.Play;
    }

    /// <summary>How a job shows in the window and the log: as itself, whatever it starts as.</summary>
    public static Mode ModeOf(Job j) => j switch { Job.Update => Mode.Update, Job.Repair => Mode.Repair, _ => Mode.Install };

    /// <summary>
    /// The Play page's motion-program choice: confirms it first (the check both the window and
    /// headless runs honour), then records it. Only the install record changes; no file is
    /// installed or removed.
    /// </summary>
    public RunResult Select(State st, Facts f, Motion m)
    {
        // Motion.None and anything outside the offered programs are refused with code 91.
        if (Array.IndexOf(MotionChoice.Programs, m) < 0)
            return new RunResult(91, "Choose YawVR GameLink, SimHub or Sim Racing Studio.");
        if (st.Version < Payload.Version) return new RunResult(2, "Update first (run this program's new version once), then choose the motion program.");
        if (!MotionChoice.Installed(f, m))
            return new RunResult(2, $"{MotionChoice.Name(m)} is not installed on this PC, so it cannot be chosen.");
        var before = MotionChoice.Selected(f, st);
        // Choosing the program already recorded saves nothing and still returns 0.
        if (st.MotionProgram == MotionChoice.Id(m))
            return new RunResult(0, $"{MotionChoice.Name(m)} is chosen. Nothing was changed.");
        var old = st.MotionProgram;
        st.MotionProgram = MotionChoice.Id(m);
        // If the save fails, the in-memory record goes back to the old choice so it matches the
        // file.
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            st.MotionProgram = old;
            return new RunResult(6, $"The choice could not be saved ({e.Message.TrimEnd('.')}). Nothing was changed.");
        }
        Log.Write($"motion program chosen on the Play page: {MotionChoice.Name(m)} (was {MotionChoice.Name(before)}); no file installed or removed");
        return new RunResult(0, $"{MotionChoice.Name(m)} is chosen. The next Play uses it.");
    }

    /// <summary>
    /// The new ports replace the remembered ones for the next Play, or all become the standard
    /// again. Only the install record changes; no file is written (the next Play applies the
    /// ports). Refusals are the ports' own words.
    /// </summary>
    public RunResult SetPorts(State st, MotionPorts? ports)
    {
        if (st.Version < Payload.Version)
            return new RunResult(2, "Update first (run this program's new version once), then choose the ports.");
        var trouble = ports?.Refusal();
        if (ports is null || trouble is not null)
            return new RunResult(2, trouble ?? "Choose the ports.");
        // Standard ports are recorded as null rather than as numbers, so "no ports recorded" and
        // "standard" are one state.
        var next = ports.IsStandard ? null : ports.Copy();
        var old = st.Ports;
        // Two sets count as equal when their Describe texts match, or when both are standard.
        if ((old is null && next is null) || (old is not null && next is not null && old.Describe() == next.Describe()))
            return new RunResult(0, PortsUnchangedMessage);
        st.Ports = next;
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            st.Ports = old;
            return new RunResult(6, $"The ports could not be saved ({e.Message.TrimEnd('.')}). Nothing was changed.");
        }
        Log.Write($"ports chosen on the Ports page: {ports.Describe()}{(next is null ? " (the standard ports)" : "")}; " +
            "no file written (the next Play applies them)");
        return new RunResult(0, next is null ? PortsStandardSavedMessage : PortsSavedMessage);
    }

    public Installer NewInstaller() => new(Host, Paths, Payload, Log, Opt);

    /// <summary>
    /// Runs the whole job with no window. Everything it prints is a line that starts a word and a
    /// colon; the tests read those, and nothing else.
    /// </summary>
    public int RunHeadless(IUi? ui, Action<string> print)
    {
        // The inner run sets the mode as it goes; a failure before any job is chosen still passes
        // "check" to Flush.
        int code = RunHeadlessInner(ui, PrintAndLog, out string mode);
        Log.Write($"exit code {code}");
        // A dry run writes no log file, so it stays read only.
        if (!Opt.DryRun) Log.Flush(Paths, mode);
        return code;
        void PrintAndLog(string s)
        {
            print(s);
            // The machine line is for programs reading the output, not for the log.
            if (!s.StartsWith("PLANJSON:", StringComparison.Ordinal)) Log.Write(s);
        }
    }

    private int RunHeadlessInner(IUi? ui, Action<string> print, out string mode)
    {
        mode = "check";
        // An unfinished run is dealt with before the record is loaded or any job is decided.
        if (HasPending)
        {
            if (Opt.DryRun)
            {
                // A test run must not put real files back.
                print("PLAN: " + PendingExplained);
                print("MESSAGE: Run this without --dry-run to put those files back first.");
                return 0;
            }
            mode = "recover";
            var recovery = Recover(ui);
            print("MESSAGE: " + recovery.Message);
            // After a clean recovery the run goes on to its job, unless --recover asked for
            // recovery alone.
            if (recovery.Code != 0 || Opt.Recover) return recovery.Code;
        }
        else if (Opt.Recover)
        {
            print("MESSAGE: Nothing to put back: no unfinished run was found.");
            return 0;
        }
        State? st;
        try { st = LoadState(); }
        catch (StateDamagedException e) { print("MESSAGE: " + e.Message); return 10; }
        var job = Decide(st);
        mode = job.ToString().ToLowerInvariant();
        print("job: " + mode);
        // st is not null here: Decide returns RefuseNewer only when a record exists.
        if (job == Job.RefuseNewer) { print($"MESSAGE: A newer version (v{st!.BundleVersion}) is already installed. This file is older; it was not used."); return 8; }
        Facts f;
        try { f = Locator.Gather(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            print("MESSAGE: " + FileInUse(e));
            return 2;
        }
        // Like opening just the Check page of the window: the same refusal, keyed on --dry-run.
        if (f.LauncherElevatedAlone && !Opt.DryRun)
        {
            print("MESSAGE: Please start this normally (double-click it, not 'Run as administrator').");
            return 9;
        }

        if (job == Job.Uninstall)
        {
            if (st is null) { print("MESSAGE: " + Bundle.Title + " is not installed."); return 7; }
            var un = new Uninstaller(Host, Paths, Log, Payload);
            var blockers = un.Blockers(f, st);
            foreach (var b in blockers) print("BLOCKER: " + b);
            foreach (var line in un.Describe(st)) print("PLAN: " + line);
            // A dry run reports blockers through its exit code but never removes anything.
            if (Opt.DryRun) return blockers.Count > 0 ? 2 : 0;
            if (blockers.Count > 0) return 2;
            // Without --yes the uninstall stops at code 3, after the plan has been shown.
            if (!Opt.Yes) { print("MESSAGE: consent needed"); return 3; }
            var r = un.Run(st, f, ui);
            print("MESSAGE: " + r.Message);
            // The paths that remain are handed to the host to delete after this process exits.
            if (un.DeleteAtExit is not null) Host.DeleteAfterExit(un.DeleteAtExit, un.DeleteAtExitFolder, un.DeleteAtExitParent);
            return r.Code;
        }

        if (job == Job.Select)
        {
            // --select chooses a motion program: only the install record changes. --dry-run shows
            // the plan and changes nothing.
            if (st is null) { print("MESSAGE: " + Bundle.Title + " is not installed. Run it once to install."); return 7; }
            var m = MotionChoice.Parse(Opt.Select!) ?? Motion.None;
            if (Opt.DryRun)
            {
                print($"PLAN: choose {MotionChoice.Name(m)} for the next Play (only the install record changes; no file is installed or removed).");
                // The dry run's exit code checks only whether the program is installed.
                return MotionChoice.Installed(f, m) ? 0 : 2;
            }
            var r = Select(st, f, m);
            print("MESSAGE: " + r.Message);
            return r.Code;
        }

        if (job == Job.Ports)
        {
            // --ports sets motion-port numbers for the next Play: only the install record changes.
            // --dry-run shows what it would set and writes nothing.
            if (st is null) { print("MESSAGE: " + Bundle.Title + " is not installed. Run it once to install."); return 7; }
            var parsed = MotionPorts.Parse(Opt.Ports!, MotionPorts.InUse(st), out var parseError);
            if (parsed is null) { print("MESSAGE: " + parseError); return 2; }
            if (Opt.DryRun)
            {
                print($"PLAN: ports {parsed.Describe()} for the next Play (only the install record changes; no file is written).");
                return parsed.Refusal() is null ? 0 : 2;
            }
            var sp = SetPorts(st, parsed);
            print("MESSAGE: " + sp.Message);
            return sp.Code;
        }

        if (job == Job.Play)
        {
            if (st is null) { print("MESSAGE: " + Bundle.Title + " is not installed. Run it once to install."); return 7; }
            // --motion switches (or states) the motion program on this run and the next.
            var want = MotionChoice.Parse(Opt.Motion);
            // The choice is saved before play, so --motion also holds for later runs; a refusal
            // stops the play with its code.
            if (want is not null && want.Value != Motion.None && !Opt.DryRun)
            {
                var chosen = Select(st, f, want.Value);
                print("MESSAGE: " + chosen.Message);
                if (chosen.Code != 0) return chosen.Code;
            }
            if (Opt.DryRun)
            {
                want = MotionChoice.Parse(Opt.Motion);
                var motion = want is not null && want.Value != Motion.None ? want.Value : MotionChoice.Selected(f, st);
                print(motion == Motion.GameLink ? "PLAN: start GameLink if needed, start the game through Steam, watch until the game exits."
                    : motion == Motion.Srs ? $"PLAN: start the game through Steam, start the motion link for {MotionChoice.Name(motion)} out of sight once the game runs, watch until the game exits " +
                        $"(the other motion programs are closed; {MotionChoice.Name(motion)} is never started or closed)."
                    : motion == Motion.SimHub ? $"PLAN: start the game through Steam, start the motion link for {MotionChoice.Name(motion)} out of sight once the game runs, watch until the game exits " +
                        $"(the other motion programs are closed; {MotionChoice.Name(motion)} is never started or closed)."
                    : "PLAN: start the game through Steam, watch until the game exits.");
                return 0;
            }
            var pr = new Player(Host, Paths, Payload, Log, Opt).Play(st, ui);
            print("MESSAGE: " + pr.Message);
            return pr.Code;
        }

        var installer = NewInstaller();
        Plan plan;
        // Making the plan reads files that may be in use; it gets the same message and code 2 as
        // gathering the facts.
        try { plan = installer.MakePlan(f, st, ModeOf(job)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            print("MESSAGE: " + FileInUse(e));
            return 2;
        }
        foreach (var row in plan.Checks) print($"CHECK: {row.Label}: {row.Status}" + (string.IsNullOrEmpty(row.Detail) ? "" : " - " + row.Detail));
        foreach (var note in plan.Notes) print("NOTE: " + note);
        foreach (var line in installer.Describe(plan)) print("PLAN: " + line);
        // The summary names the agreement and its version and shows the document's sha256,
        // so a plan run can see exactly what would be accepted. No hidden consent.
        if (plan.LicenseRequired)
        {
            var eula = Payload.Get(Bundle.LicenseFile);
            // The digest is taken from the bundled document's own bytes, so the line shows exactly
            // what would be accepted.
            var digest = eula is null ? "(missing)" : Hash.Sha256(eula.Bytes());
            print($"LICENSE: {Bundle.LicenseTitle} v{Bundle.LicenseVersion} (effective {Bundle.LicenseEffective}), sha256 {digest}" +
                (Opt.DryRun ? " - shown before the install (not recorded by --dry-run)"
                    : Opt.Yes ? " - accepted (--yes)" : " - acceptance needed"));
            // --yes records the agreement. Otherwise an install stops below with "consent needed".
            if (!Opt.DryRun && Opt.Yes && eula is not null) plan.LicenseAccepted = installer.LicenseRecordNow(digest);
        }
        if (Opt.DryRun)
        {
            // One machine line with the whole plan as JSON.
            print("PLANJSON: " + System.Text.Json.JsonSerializer.Serialize(PlanJson(plan)));
            // A dry run exits 2 when blocked, otherwise 0, whatever --yes says.
            return plan.Blocked ? 2 : 0;
        }
        // Blockers come first, then nothing-to-do, then consent, so a run with nothing to change
        // succeeds without --yes.
        if (plan.Blocked) { foreach (var b in plan.Blockers) print("BLOCKER: " + b); return 2; }
        if (plan.NothingToDo) { print("MESSAGE: Everything is already in place. Nothing was changed."); return 0; }
        if (!Opt.Yes) { print("MESSAGE: consent needed"); return 3; }
        var res = installer.Apply(plan, f, st, ui);
        print("MESSAGE: " + res.Message);
        return res.Code;
    }

    /// <summary>Every fact of a plan, named in JSON.</summary>
    public static object PlanJson(Plan p) => new
    {
        mode = p.Mode.ToString(),
        blocked = p.Blocked, blockers = p.Blockers.ToList(),
        checks = p.Checks.Select(c => new { c.Label, c.Status, c.Detail }).ToList(),
        notes = p.Notes,
        files = p.Files.Select(f => new { rel = f.File.Rel, target = f.Target, action = f.Action.ToString() }).ToList(),
        // The motion program: the one the next Play uses, and the one before it when the install
        // changed it (null otherwise).
        motion = MotionChoice.Id(p.Motion),
        motionBefore = p.MotionBefore is null ? null : MotionChoice.Id(p.MotionBefore.Value),
        gameLinkFound = p.GameLinkFound,
        simHubFound = p.SimHubFound,
        srsFound = p.SrsFound,
        gameLinkPieces = p.GameLinkPieces,
        oxrmcForm = p.OxrmcForm,
        keptFormsOut = p.KeptFormsOut,
        p.NeedOxrmc, p.NeedShortcuts,
        p.NeedSelfCopy, p.NeedState,
        licenseRequired = p.LicenseRequired,
        nothingToDo = p.NothingToDo,
    };
}
