using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FlatOut4VR.Host;
namespace FlatOut4VR.Core
{
    // Starting the game and watching it run: the Play action. Play checks the setup first (a file
    // that something else changed is never used), closes any other motion program that would drive the
    // rig too, puts motion compensation in the form the chosen motion program needs, starts GameLink
    // and the game through Steam when they are not running, and - for Sim Racing Studio or SimHub -
    // runs the motion link out of sight until the game closes.
    internal sealed class Player
    {
        private readonly IHost host;
        private readonly Paths paths;
        private readonly Payload payload;
        private readonly Log log;
        private readonly Options opt;

        public Player(IHost host, Paths paths, Payload payload, Log log, Options opt)
        { this.host = host; this.paths = paths; this.payload = payload; this.log = log; this.opt = opt; }

        // The motion programs that can drive a rig, with their process names.
        private static readonly (Motion, string)[] MotionPrograms =
        {
            (Motion.GameLink, Bundle.GameLinkProcess),
            (Motion.SimHub, Bundle.SimHubProcess),
            (Motion.Srs, Bundle.SrsProcess),
        };

        // Closes every motion program that is running but is not the chosen one, and says so: two
        // programs must never drive one rig at once.
        private void CloseOtherMotionPrograms(Motion chosen, IUi ui, bool duringRace)
        {
            // With no motion program chosen there is nothing to protect, so every program that is
            // running is left alone.
            if (chosen == Motion.None) return;
            foreach (var (motion, exe) in MotionPrograms)
            {
                // The chosen program is never closed, even when it was started during the race.
                if (motion == chosen) continue;
                var running = host.Processes(exe);
                if (running.Count == 0) continue;
                // There is one message per program, not one per process. It says "closed" only
                // when every process of that program went.
                var allClosed = true;
                foreach (var p in running)
                    if (!CloseOne(p, motion, chosen, duringRace)) allClosed = false;
                // Without a page the closing still happens; only the message is left out.
                if (ui != null)
                    ui.Tell(allClosed ? ClosedMessage(motion, chosen, duringRace) : CouldNotCloseMessage(motion, chosen));
            }
        }

        // Asks the window to close, waits up to 5 seconds, then ends the process and waits up to
        // 2 seconds more. A process that can no longer be held is not closed; it counts as closed
        // when no process with its id is left.
        private bool CloseOne(ProcInfo p, Motion m, Motion chosen, bool duringRace)
        {
            // Built once so that every log line below ends with the same note on who drives the
            // rig.
            string how = " (" + MotionChoice.Name(chosen) + " drives the rig"
                + (duringRace ? "; it was started while the game runs" : "") + ")";
            using (var c = host.Hold(p))
            {
                // When the process cannot be held, success depends only on whether a process with
                // that name still has that pid. A pid that has gone from the list counts as closed
                // even though nothing was closed here.
                if (c == null)
                {
                    log.Write(MotionChoice.Name(m) + " " + p?.ToString()
                        + " had ended, or that process id now belongs to another program: nothing closed" + how);
                    return host.Processes(p.Name).All(x => x.Pid != p.Pid);
                }
                // CloseMainWindow gives false for a process with no window. The 5-second wait is
                // then skipped and the process is ended at once.
                var asked = c.CloseMainWindow();
                if (asked)
                {
                    var closeBy = host.Now.AddSeconds(CloseWaitS);
                    while (!c.HasExited && host.Now < closeBy) host.Sleep(250);
                }
                // HasExited is checked whether or not the ask worked, so a process that ended on
                // its own is not killed.
                if (c.HasExited)
                {
                    log.Write("closed " + MotionChoice.Name(m) + " (" + p.Name + ", pid " + p.Pid
                        + "): graceful, its window was asked to close and it closed" + how);
                    return true;
                }
                // After Kill it waits up to 2 seconds in 250 ms steps, about 8 checks. A process
                // still ending after that counts as not closed.
                c.Kill();
                var until = host.Now.AddSeconds(EndWaitS);
                while (!c.HasExited && host.Now < until) host.Sleep(250);
                log.Write("closed " + MotionChoice.Name(m) + " (" + p.Name + ", pid " + p.Pid + "): forced, "
                    + (asked ? "it had not closed " + CloseWaitS + " s after its window was asked" : "it has no window to ask")
                    + (c.HasExited ? ", so it was ended" : "; it could not be ended") + how);
                return c.HasExited;
            }
        }

        // What Play says when it closed a motion program: two programs never drive one rig at once,
        // and GameLink parks the chair as it closes (the one case worth spelling out).
        public static string ClosedMessage(Motion closed, Motion chosen, bool duringRace)
        {
            return "Closed " + MotionChoice.Name(closed)
                + (duringRace ? " (it was started during the game)" : "")
                + ": " + MotionChoice.Name(chosen)
                + " drives your rig in this game, and two programs must never drive one rig at once."
                + (closed == Motion.GameLink ? " GameLink parks your chair as it closes." : "");
        }

        public static string CouldNotCloseMessage(Motion other, Motion chosen)
        {
            return MotionChoice.Name(other) + " could not be closed. Close it yourself: "
                + MotionChoice.Name(chosen) + " drives your rig in this game, and two programs must never"
                + " drive one rig at once.";
        }

        // The installed files that changed since install: GameLink's plugin files only count when
        // GameLink is chosen, the bridge's only when the motion link is used. A tunable file only
        // has to exist.
        public List<string> QuickCheck(State st, Motion motion)
        {
            // Bridge files only matter for the two programs the motion link feeds.
            bool link = motion == Motion.Srs || motion == Motion.SimHub;
            var bad = new List<string>();
            // A record is skipped when it is GameLink's and GameLink is not chosen, or when it is
            // the bridge's and no link is used. Every other record is checked.
            foreach (var f in st.Files.Where(r =>
                (motion == Motion.GameLink || !State.IsGameLink(r))
                && (link || !State.IsBridge(r))))
            {
                if (!f.Tunable)
                {
                    // A non-tunable file must match its recorded SHA-256 exactly. Any changed byte
                    // lists the file by name alone.
                    if (Hash.Sha256File(host, f.Target) != f.Sha256) bad.Add(Path.GetFileName(f.Target));
                }
                else if (!host.FileExists(f.Target))
                    bad.Add(Path.GetFileName(f.Target) + " (missing)");
            }
            // An empty list means nothing changed. Play stops on any entry.
            return bad;
        }

        // Writes a whole file: into a temporary next to its target (removed if that fails), durably,
        // then moved into place.
        private void WriteWhole(string path, byte[] data)
        {
            // The temporary sits in the target's own folder, so the move never leaves that folder.
            var tmp = path + ".evrovo-tmp";
            try
            {
                // A temporary left over from an earlier failed write is made writable first, so
                // that a read-only leftover cannot stop the delete.
                if (host.FileExists(tmp)) { host.MakeWritable(tmp); host.DeleteFile(tmp); }
                host.WriteAllBytesDurable(tmp, data);
                // The target is only touched by this move, after the whole data has been written.
                host.MoveFile(tmp, path);
            }
            catch (Exception)
            {
                // A failed cleanup is swallowed so that the first exception is the one rethrown. A
                // GuardViolation from the cleanup still escapes.
                try { host.DeleteFile(tmp); } catch (Exception ex) when (!(ex is GuardViolation)) { }
                throw;
            }
        }

        // Where the pilot's own changes to one OpenXR-MotionCompensation settings form are kept.
        public static string KeptForm(Paths p, string form) =>
            Path.Combine(p.Install, "oxrmc-forms", form + ".ini");

        // Puts this game's motion-compensation file in the form the chosen motion program needs.
        // Whatever the pilot changed in the form in place is kept under its name in the install
        // folder and given back the next time that form is put back. The record and the file move
        // together.
        public void PutOxrmcForm(State st, Motion motion, IUi ui)
        {
            // No record for the file means it is not installed, and nothing is done.
            var rec = st.FileFor(Bundle.OxrmcGameIniRel);
            if (rec == null) return;
            var wanted = State.FormFor(motion);
            var inPlace = st.FormInPlace;
            // When the file is already in the wanted form, the file, the kept copies and the
            // record are all left untouched.
            if (wanted == inPlace) return;
            var stock = payload.Get(State.FormRel(wanted));
            // When the payload has no stock file for the wanted form, nothing is changed.
            if (stock == null) return;
            try
            {
                // A missing target reads as null: there is nothing of the pilot's to keep, and the
                // wanted form is still written.
                byte[] cur = host.FileExists(rec.Target) ? host.ReadAllBytes(rec.Target) : null;
                var keptIn = KeptForm(paths, inPlace);
                var wantedKept = KeptForm(paths, wanted);
                // Only these two stock forms count as unchanged. Any other content is taken as the
                // pilot's own edits.
                var stockForms = new[] { "gamelink", "own" };
                // The whole file is compared by SHA-256, so any edit, even to whitespace, makes
                // the content the pilot's.
                if (cur != null && !stockForms.Any(fm => payload.Get(State.FormRel(fm))?.Sha256 == Hash.Sha256(cur)))
                {
                    // The pilot's edits are kept before the target is overwritten. If writing the
                    // target then fails, the edits are already saved.
                    WriteWhole(keptIn, cur);
                    log.Write("motion compensation: your own changes to the " + inPlace
                        + " form are kept at " + keptIn);
                }
                else if (host.FileExists(keptIn))
                    host.DeleteFile(keptIn); // the file holds a stock form: no changes of the pilot's to keep
                // A kept copy of the wanted form is given back in place of the stock file. It is
                // then deleted, so it is given back only once.
                var back = host.FileExists(wantedKept);
                byte[] data = back ? host.ReadAllBytes(wantedKept) : stock.Bytes();
                WriteWhole(rec.Target, data);
                // The kept copy is deleted only after the target was written. If that write
                // throws, the copy is still there for the next try.
                if (back) host.DeleteFile(wantedKept);
                // The record and the form are saved only after the file is in place. A failed
                // write leaves the saved record on the old form.
                rec.Sha256 = stock.Sha256;
                st.OxrmcForm = wanted;
                st.Save(host, paths);
                log.Write("motion compensation: this game's file is now in the " + wanted + " form for "
                    + MotionChoice.Name(motion) + (back ? " (your own changes to that form)" : "") + ": " + rec.Target);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only I/O and access errors end here, and Play goes on. Any other exception
                // reaches Play's caller.
                log.Write("motion compensation: this game's file could not be written: " + e.Message);
                if (ui != null)
                    ui.Status("This game's motion-compensation file could not be set for "
                        + MotionChoice.Name(motion) + " (" + e.Message.TrimEnd('.')
                        + "). Close any program that has it open, then press Play again.");
            }
        }

        // Waits for a program to appear, up to a wait in seconds - polling once a second and ending when
        // the window is closed.
        private bool WaitFor(string process, int seconds, IUi ui)
        {
            // For example, 60 seconds gives about 60 checks a second apart and then one last check
            // at the deadline. A program that appears right at the end still counts.
            var until = host.Now.AddSeconds(seconds);
            while (host.Now < until)
            {
                if (host.Processes(process).Count > 0) return true;
                // Cancelling gives false, just as a timeout does.
                if (ui != null && ui.Cancelled) return false;
                host.Sleep(1000);
            }
            return host.Processes(process).Count > 0;
        }

        public const int GameLinkWaitS = 60;
        /// <summary>
        /// The timeout message divides this by 60, so 300 reads as 5 minutes. A value that is not a
        /// multiple of 60 would be shown rounded down.
        /// </summary>
        public const int GameWaitS = 300;
        /// <summary>
        /// This is Watch's poll interval. Each round also closes any other motion program that
        /// started.
        /// </summary>
        public const int PollMs = 2000;
        public const string OxrmcOffMessage =
            "OpenXR-MotionCompensation is not switched on for VR games on this PC (its layer is missing, off, or switched off by a setting), so the world will move with the chair. Press Repair on this page; if this comes back, reinstall OpenXR-MotionCompensation from its GitHub page.";
        public const int CloseWaitS = 5;
        public const int EndWaitS = 2;
        public const int LinkEndWaitS = 6;
        public const string OwnPortsMessage = "Your own ports are in use (Ports on this page shows them).";
        public const string PortsNotUsableMessage = "The ports on record cannot be used, so the standard ports are used. Open Ports on this page to choose them again.";
        public const string GameLinkPluginMissingMessage = "GameLink's motion plugin is not set up yet (GameLink was installed, opened or switched to its beta branch after this package). Press Repair on this page to add it, then press Play again.";
        public const string SrsNotFoundMessage = "Sim Racing Studio was not found on this PC. Install it, then press Repair on this page.";
        public const string SrsRunningMessage = "Sim Racing Studio is running. This program never starts it.";
        public const string SrsNotRunningMessage = "Sim Racing Studio is not running. Start it yourself; this program never starts it. Motion begins a few seconds after it starts.";
        public const string OwnBridgeRunningMessage = "Your own EVROVO Telemetry Bridge is running; it sends FlatOut 4 VR by itself, so Play does not start a second one.";
        public const string StoppedWatchingLinkMessage = "Stopped watching. Motion continues until the game closes.";

        // The game's process can change (a relaunch); when there are several, the newest is watched.
        private static ProcInfo Newest(IEnumerable<ProcInfo> list) =>
            list.OrderByDescending(p => p.StartTime ?? DateTime.MinValue).ThenByDescending(p => p.Pid).FirstOrDefault();

        // The Sim Racing Studio port in use for this run; the standard port until Play reads the ports.
        private int srsPort = Bundle.SrsApiPort;

        // Checks the setup, prepares the chosen motion program, starts GameLink and the game when they
        // are not running, starts the motion link when it is needed and no other bridge stands in its
        // way, and watches the game until it closes.
        public RunResult Play(State st, IUi ui)
        {
            // The facts are gathered once. Later checks use this snapshot, except the waits and
            // the watch loop, which ask for processes afresh.
            var f = Locator.Gather(host, paths);
            // The motion program this run uses is the Play page's choice.
            var picked = MotionChoice.Selected(f, st);
            var withGameLink = picked == Motion.GameLink;
            var linkWanted = picked == Motion.Srs || picked == Motion.SimHub;
            log.Write("motion program (the Play page's choice): " + MotionChoice.Name(picked));
            var ports = MotionPorts.InUse(st);
            // Kept on the instance for SrsLightOn. Each Play sets it again.
            srsPort = ports.SimRacingStudio;
            if (f.LauncherElevatedAlone) return new RunResult(9, "Please start this normally (double-click it, not 'Run as administrator').");
            // The file check runs before anything is closed or written. A changed setup stops Play
            // with the rig's programs untouched.
            var changed = QuickCheck(st, picked);
            if (changed.Count > 0) return new RunResult(2, "Something changed your setup (" + string.Join(", ", changed) + "). Press Repair.");
            if (withGameLink)
            {
                if (!f.GameLinkInstalled) return new RunResult(2, "YawVR GameLink was not found. Install it from Steam, or choose another motion program on this page.");
                if (!f.GameLinkOnBeta) return new RunResult(2, Bundle.GameLinkBetaStepsThen("press Play again"));
                // QuickCheck only checks records that exist, so GameLink records that are missing
                // altogether would pass it. This catches that case.
                if (!st.Files.Any(State.IsGameLink))
                    return new RunResult(2, GameLinkPluginMissingMessage);
            }
            if (!f.GameInstalled || !f.GameExeFound) return new RunResult(2, "FlatOut 4: Total Insanity VR was not found in Steam. Install it from Steam.");
            if (!f.OxrmcReachesGame && ui != null) ui.Tell(OxrmcOffMessage);
            // An unknown build id (null) says nothing. Any other id gets the note, and Play goes
            // on.
            if (f.GameBuildId != null && f.GameBuildId != Bundle.TestedGameBuildId && ui != null)
                ui.Status("The game has updated since this package was tested. If motion stops working, look for a newer version of this package.");

            var game = Newest(f.Game);
            var gameRunning = game != null; // Play pressed while the game runs: that game is watched, nothing is restarted

            // Two programs must never drive one rig at once: any other motion program running now
            // is closed.
            CloseOtherMotionPrograms(picked, ui, false);

            // The motion-compensation file is put in the form the chosen program needs.
            PutOxrmcForm(st, picked, ui);

            // SimHub reads the game from the motion link through its DiRT Rally connection. A port
            // that differs from the link's is said; SimHub's settings are never changed.
            if (picked == Motion.SimHub)
            {
                if (!f.SimHubInstalled)
                {
                    if (ui != null) ui.Status("SimHub was not found on this PC. Install SimHub, then press Repair on this page.");
                }
                else
                {
                    // A port that could not be read from SimHub (null) is not reported.
                    if (f.SimHubDirtPort != null && f.SimHubDirtPort != ports.LinkSimHub)
                    {
                        if (ui != null) ui.Tell(Installer.SimHubPortText(f.SimHubDirtPort, ports.LinkSimHub));
                        log.Write("SimHub's DiRT Rally UDP port is " + f.SimHubDirtPort + ", not " + ports.LinkSimHub + "; said (SimHub's settings are never changed)");
                    }
                    if (ui != null)
                        ui.Status(f.SimHubRunning
                            ? "SimHub is running: choose DiRT Rally in it; it reads the game from the motion link."
                            : "SimHub is not running. Start it yourself and choose DiRT Rally; this program never starts it.");
                }
            }

            if (picked == Motion.Srs)
            {
                if (!f.SrsInstalled)
                {
                    if (ui != null) ui.Status(SrsNotFoundMessage);
                }
                else if (ui != null)
                    ui.Status(f.SrsRunning ? SrsRunningMessage : SrsNotRunningMessage);
            }

            bool wantLink = false;
            if (linkWanted)
            {
                // This is only said. Play goes on with the ports InUse returned.
                if (st.Ports != null && st.Ports.Refusal() != null)
                {
                    // The ports on record cannot be used: the standard ports are used instead.
                    if (ui != null) ui.Status(PortsNotUsableMessage);
                    log.Write("the ports on record cannot be used (" + st.Ports.Refusal() + "); the standard ports are used");
                }
                else if (!ports.IsStandard)
                {
                    if (ui != null) ui.Status(OwnPortsMessage);
                    log.Write("ports chosen on the Ports page: " + ports.Describe());
                }
                // An older bridge is only reported. It does not stop the link from starting.
                foreach (var name in f.OlderBridgesRunning)
                {
                    if (ui != null) ui.Tell(OlderBridgeMessage(name));
                    log.Write(name + " is running; said (the link sends nothing while it runs)");
                }
                // Bridges are split by their image path, so the two lists never overlap.
                var foreign = f.Bridges.Where(b => !MotionLink.IsOurs(paths, host.ProcessImagePath(b.Pid))).ToList();
                var ours = f.Bridges.Except(foreign).ToList();
                // Any bridge that is not this package's stops the link from starting, even when
                // this package's bridge runs too. This package's bridge with the game running is
                // left alone. Without a game it is ended before a new link starts, so only one
                // link runs.
                if (foreign.Count > 0)
                {
                    if (ui != null) ui.Status(OwnBridgeRunningMessage);
                    log.Write("a EVROVO Telemetry Bridge that is not this package's is running ("
                        + string.Join(", ", foreign.Select(b => host.ProcessImagePath(b.Pid) ?? (b.Name + " " + b.Pid))) + "); Play does not start a second one");
                }
                else if (ours.Count > 0 && gameRunning)
                    log.Write("this package's motion link is already running with the game; it is left as it is (it closes by itself when the game closes)");
                else
                { if (ours.Count > 0) MotionLink.EndIdleOurs(host, paths, log); wantLink = true; }
            }
            else if (picked != Motion.None && f.Bridges.Count > 0)
            {
                // A bridge runs while another motion program drives the rig.
                if (ui != null) ui.Tell(BridgeAlsoRunsMessage(picked));
                log.Write("a EVROVO Telemetry Bridge is running (" + MotionChoice.Name(picked) + " drives the rig); said, Play goes on");
            }

            // GameLink is started through Steam when it is chosen and not running yet.
            if (withGameLink && !f.GameLinkRunning)
            {
                if (ui != null) ui.Status("Starting GameLink...");
                // Steam returns at once, so only WaitFor tells whether GameLink came up.
                host.OpenUrl("steam://rungameid/" + Bundle.GameLinkAppId);
                log.Write("started GameLink through Steam");
                if (!WaitFor(Bundle.GameLinkProcess, GameLinkWaitS, ui))
                    return new RunResult(2, "GameLink did not start. Start it from Steam, then press Play again.");
                // The chair prompt is skipped when auto-connect is on or the game already runs. An
                // unknown auto-connect setting counts as off, and with no page the answer counts
                // as Continue.
                if (!(f.GameLinkAutoConnect ?? false) && !gameRunning)
                    if (!(ui?.Ask("Click your chair in GameLink, then press Continue.", "Continue", "Cancel") ?? true))
                        return new RunResult(3, "Cancelled.");
            }
            if (game == null)
            {
                if (ui != null) ui.Status("Starting FlatOut 4 VR... Put your headset on.");
                host.OpenUrl("steam://rungameid/" + Bundle.GameAppId);
                log.Write("started the game through Steam (steam://rungameid/" + Bundle.GameAppId + ")");
                var t = host.Now.AddSeconds(GameWaitS);
                // Any process named Flatout counts. The newest one is then watched.
                while (host.Processes(Bundle.GameProcess).Count == 0)
                {
                    // Cancelling here gives code 2, unlike the 3 the chair prompt gives.
                    if (ui != null && ui.Cancelled) return new RunResult(2, "Cancelled.");
                    if (host.Now >= t) return new RunResult(2, "The game did not start within " + (GameWaitS / 60) + " minutes. Start it from Steam once to check it runs, then press Play again.");
                    host.Sleep(1000);
                }
                game = Newest(host.Processes(Bundle.GameProcess));
            }
            log.Write("watching the game " + (game == null ? null : game.ToString()));
            // Only a definite true gives the warning. An unknown elevation (null) says nothing.
            if (host.IsProcessElevated(game.Pid) == true)
            {
                log.Write("the game runs as administrator");
                if (ui != null) ui.Tell("The game is running as administrator. Close it and Steam, start Steam normally, then press Play again: the motion data may not reach your motion program.");
            }

            // The link starts only once the game is up. It is disposed whether Watch returns or
            // throws.
            var link = wantLink ? StartLink(f, picked, ui, ports) : null;
            try { return Watch(ui, picked, game, link); }
            finally { link?.Dispose(); }
        }

        // --- The motion link: this package's bridge, run out of sight for the length of the game,
        // --- sending FlatOut 4 VR to Sim Racing Studio or SimHub ----------------------------------

        // Starts the motion link out of sight. On a PC without .NET 8 it rolls forward to a newer
        // .NET. A link that cannot start is said and the game goes on without it.
        private MotionLink StartLink(Facts f, Motion motion, IUi ui, MotionPorts ports)
        {
            // The runtime is rolled forward to a newer major version only when .NET 8 is missing.
            // Otherwise no extra environment is passed.
            var roll = f.NetCore8 ? null : new Dictionary<string, string> { ["DOTNET_ROLL_FORWARD"] = "Major" };
            try
            {
                // A missing program file goes through the same catch as a failed start, so Play
                // goes on without the link.
                if (!host.FileExists(paths.BridgeExe)) throw new FileNotFoundException("its program file is missing; press Repair");
                var child = MotionLink.Start(host, log, paths.BridgeExe, paths.Bridge, roll, motion == Motion.SimHub, ports);
                log.Write("started the motion link for " + MotionChoice.Name(motion) + " (pid " + child.Child.Pid + "), out of sight: " + MotionPorts.BridgeArgs(ports, motion == Motion.SimHub)
                    + (roll != null ? "; on the newer .NET (no .NET 8)" : ""));
                if (ui != null) ui.Status(LinkStartedMessage(motion));
                return child;
            }
            catch (Exception e) when (!(e is GuardViolation))
            {
                // Every failure except a GuardViolation becomes a status note and a null link.
                log.Write("the motion link could not start: " + e.Message);
                if (ui != null) ui.Status("The motion link could not start (" + e.Message.TrimEnd('.')
                    + "). VR and the game go on without motion from " + MotionChoice.Name(motion) + ".");
                return null;
            }
        }

        // Watches the game until it closes or the window is closed: the page's lights, whether
        // motion compensation is on, other motion programs started meanwhile, and the motion link
        // ending early.
        private RunResult Watch(IUi ui, Motion motion, ProcInfo game, MotionLink link)
        {
            if (ui != null)
                ui.Status("When you hear OpenXR-MotionCompensation's countdown, sit in your normal position and look straight ahead. Ctrl+Insert switches it off and on. Then drive.");
            bool said = false;
            bool linkGone = false;
            // The watch follows the pid, not the name. A relaunch under a new pid ends this loop.
            while (host.Processes(Bundle.GameProcess).Any(p => p.Pid == game.Pid))
            {
                bool driving = true;
                var shared = host.ReadMapping(Bundle.OxrmcStatusMapping, 4);
                // A mapping that is missing or shorter than 4 bytes counts as off.
                bool mcOn = shared != null && shared.Length >= 4 && (BitConverter.ToInt32(shared, 0) & Bundle.OxrmcActivatedBit) != 0;
                if (ui != null) ui.Lights(LightName(motion), ProgramRunning(motion, link), driving, mcOn);
                // Logged once per run, the first time it is seen on. Going off later is not
                // logged.
                if (mcOn && !said) { said = true; log.Write("motion compensation is on"); }
                // A motion program started while the game runs is closed at once.
                CloseOtherMotionPrograms(motion, ui, true);
                // linkGone keeps this message from being repeated on every poll.
                if (link != null && !linkGone && link.Child.HasExited)
                {
                    // The motion link ended while the game runs: said once. Exit codes 2 and 3
                    // mean it could not start.
                    linkGone = true;
                    // An unknown exit code (null) is logged as "unknown" and said as "stopped",
                    // not "could not start".
                    var exitCode = link.Child.ExitCode;
                    var last = link.LastEvent;
                    log.Write("the motion link ended while the game runs (exit code " + (exitCode?.ToString() ?? "unknown") + ")");
                    if (ui != null)
                        ui.Tell(((exitCode == 2 || exitCode == 3) ? "The motion link could not start" : "The motion link stopped")
                            + (string.IsNullOrEmpty(last) ? "." : ": " + last.TrimEnd('.') + ".")
                            + " VR and the game go on without motion from " + MotionChoice.Name(motion) + ".");
                }
                // Closing the window leaves the game and the link running. It gives code 0, as a
                // normal end does.
                if (ui != null && ui.Cancelled)
                {
                    bool linking = link != null && !link.Child.HasExited;
                    log.Write("stopped watching (window closed); the game, VR and the chosen motion program are left as they are"
                        + (linking ? "; the motion link keeps running until the game closes" : ""));
                    return new RunResult(0, linking ? StoppedWatchingLinkMessage : "Stopped watching.");
                }
                host.Sleep(PollMs);
            }
            // Taken at once, so that the link's 6 seconds count from when the game closed.
            var gameClosedAt = host.Now;
            if (ui != null) ui.Lights(LightName(motion), ProgramRunning(motion, link), false, false);
            log.Write("the game closed");
            // FinishLink runs even when no link was started, so the message about the program left
            // running is still given.
            if (motion == Motion.Srs || motion == Motion.SimHub)
                return new RunResult(0, FinishLink(link, gameClosedAt, motion));
            return new RunResult(0, motion == Motion.GameLink
                ? "Game closed. GameLink is still running; it parks your chair."
                : "Game closed.");
        }

        // Waits for the link to leave, says the outcome, and reports what was seen.
        private string FinishLink(MotionLink link, DateTime gameClosedAt, Motion motion)
        {
            bool eased = false;
            if (link != null)
            {
                // The link is given up to 6 seconds after the game closed to close by itself.
                var closeBy = gameClosedAt.AddSeconds(LinkEndWaitS);
                while (!link.Child.HasExited && host.Now < closeBy) host.Sleep(250);
                // The exit code can be unknown here. It is logged as "unknown".
                if (link.Child.HasExited)
                    log.Write("the motion link closed by itself (exit code " + (link.Child.ExitCode?.ToString() ?? "unknown") + ")");
                else if (host.Processes(Bundle.GameProcess).Count == 0 && link.Idle)
                {
                    // No game runs and the link sent nothing: it is ended here rather than left
                    // waiting for a game.
                    link.Child.Kill();
                    // Up to 8 checks 250 ms apart, which is about 2 seconds.
                    for (int i = 0; i < 8 && !link.Child.HasExited; i++) host.Sleep(250);
                    log.Write("the motion link was waiting for a game with none running (it sent nothing); " + (link.Child.HasExited ? "it was ended" : "it could not be ended"));
                }
                else
                    log.Write("the motion link is still running (" + (link.LastEvent ?? "no line yet") + "); it is left to close by itself when the game closes");
                // Read on every path, including a link that is still running.
                eased = link.EasedToRest;
                if (eased) log.Write("the motion link eased the rig to rest and closed");
            }
            // Only the program the link feeds is looked for. It is never closed here.
            bool startedLeft = host.Processes(motion == Motion.SimHub ? Bundle.SimHubProcess : Bundle.SrsProcess).Count > 0;
            return "Game closed."
                + (eased ? " The motion link eased your rig to rest and closed." : "")
                + (startedLeft ? " " + MotionChoice.Name(motion) + " is still running; it is yours to close." : "");
        }

        // The texts the page says, in one place.
        public static string LinkStartedMessage(Motion m) =>
            "The motion link is running out of sight: it sends the game to " + MotionChoice.Name(m) + " and closes by itself when the game closes.";

        // An older bridge is running; the link sends nothing while it runs.
        public static string OlderBridgeMessage(string name) =>
            "Close " + name + ": while it runs, the motion link sends nothing.";

        // A bridge runs while a motion program other than the link's drives the rig.
        public static string BridgeAlsoRunsMessage(Motion m) => "A EVROVO Telemetry Bridge is running: it sends this game to Sim Racing Studio and SimHub. If one of them drives the rig that " + MotionChoice.Name(m) + " drives, close the bridge: two programs must never drive one rig at once.";

        // The name shown above the page's lights: the chosen motion program, or none.
        public static string LightName(Motion m)
        {
            switch (m)
            {
                case Motion.Srs: return "Sim Racing Studio";
                case Motion.SimHub: return "SimHub";
                case Motion.GameLink: return "GameLink";
                // None, and any value not listed, gives no name above the lights.
                default: return null;
            }
        }

        // Whether the chosen program is running for the lights: Sim Racing Studio when it listens on
        // the link's port while packets flow, SimHub when it runs (and packets flow when the link
        // runs), GameLink when it runs; nothing when no program is chosen.
        private bool? ProgramRunning(Motion m, MotionLink link)
        {
            switch (m)
            {
                case Motion.Srs: return SrsLightOn(link);
                // Without a link, SimHub running is enough. With a link, packets must flow as
                // well.
                case Motion.SimHub: return host.Processes(Bundle.SimHubProcess).Count > 0 && (link == null || link.PacketsFlowing(host.Now));
                case Motion.GameLink: return host.Processes(Bundle.GameLinkProcess).Count > 0;
                default: return null;
            }
        }

        // Whether Sim Racing Studio receives the link: packets flow and a Sim Racing Studio process
        // listens on its UDP port.
        private bool SrsLightOn(MotionLink link)
        {
            if (link == null || !link.PacketsFlowing(host.Now)) return false;
            var srs = new HashSet<int>(host.Processes(Bundle.SrsProcess).Select(p => p.Pid));
            // Both must hold: a listener on the port that is not a Sim Racing Studio process does
            // not light it.
            return srs.Count > 0 && host.UdpListenerPids(srsPort).Any(srs.Contains);
        }
    }
}
