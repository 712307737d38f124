/*
 * Plans, describes and carries out one install, update or repair of the motion package. MakePlan
 * turns gathered Facts and the previous install record into a Plan made of check rows, notes and
 * one action per payload file. Describe turns that Plan into the sentences the user confirms.
 * Apply gathers the facts again and refuses to start while something blocks it. It then obtains
 * and runs the external motion-compensation installer when needed, and writes each file through
 * PutFile, which adds the journal undo step before the change. It commits by writing the install
 * record first and then committing the journal. The fields below are set at the start of Apply and
 * shared by the private helpers, and any exception after the journal begins rolls the run back.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

// One attempt to put the package in place
//
// Running one means saying what this is about to do, getting a yes, and then
// doing every step while writing down how to take that step back. Order is what
// keeps the system safe while this is happening:
//
//   1. say what will happen               (Describe, confirmed by the user)
//   2. get the downloads checked before any file of the package is written
//   3. write down how to undo each step   (the journal, before the step, always)
//   4. put the files in place: write to a .tmp name, rename, then read back
//   5. commit: write the record of the install, then commit the journal
//
// If the run stops partway, the journal is what undoes it.
internal sealed class Installer(IHost host, Paths paths, Payload payload, Log log, Options opt)
{
    /// <summary>
    /// A new DownloadItem is built on each read. The hash and size pins come from Bundle for this
    /// host, so the cache check, the download and the re-check just before launch all use the same
    /// pin.
    /// </summary>
    public DownloadItem OxrmcItem => new()
    {
        Name = "OpenXR-MotionCompensation",
        Url = Bundle.OxrmcUrl,
        FileName = Bundle.OxrmcFileName,
        Sha256 = Bundle.OxrmcHash(host),
        Size = Bundle.OxrmcInstallerSize(host),
    };

    /// <summary>
    /// Returned by Running when GameLinkRunning is true, and shown as a plan row when the plan
    /// touches those files while that program is open.
    /// </summary>
    public const string CloseGameLink =
        "Please close GameLink: right-click its icon by the clock, then Exit. " +
        "This parks your chair safely.";

    public const string CloseGame = "Please close FlatOut 4 VR.";

    /// <summary>
    /// Added as a plan note only when MotionChoice.Detect finds no motion program at all.
    /// </summary>
    public const string NoMotionProgram =
        "No motion program was found (YawVR GameLink, SimHub or Sim Racing Studio). " +
        "VR works without one. To add motion later, install one of them, then press " +
        "Repair on this program's Play page.";

    /// <summary>
    /// Added to Plan.Notes only when the plugin pieces are touched and the tracker-file setting
    /// reads as false; an unknown value (null) adds nothing.
    /// </summary>
    public const string TrackerFileNote =
        "GameLink's motion-compensation data file is switched off in GameLink's " +
        "own settings. OpenXR-MotionCompensation's YAW tracker reads that file, " +
        "so with GameLink driving a YAW chair, switch it on in GameLink. This " +
        "package never changes GameLink's settings.";

    // the OpenXR-MotionCompensation installer is its own Setup.exe, not silent,
    // so the confirmation dialog describes its page-by-page run
    public const string OxrmcInstallerSteps =
        "Windows will ask for permission. Then its own installer opens: read and " +
        "accept its licence, keep its suggested choices and click Install. It also " +
        "asks whether to open its readme.";

    public const string MotionLine =
        "Set up the motion links at once: YawVR GameLink's plugin when GameLink is " +
        "on this PC, and the motion link for Sim Racing Studio and SimHub. On the " +
        "Play page you choose which program drives your rig, and you can change it " +
        "any time; choosing never installs or removes anything.";

    public const string OxrmcLine =
        "Switch motion compensation on for this game only, with the settings you " +
        "made in OpenXR-MotionCompensation itself. Your other games are not changed.";

    /// <summary>
    /// These fields are set by Apply before any helper uses them and are null! until then.
    /// BackupDirNow, EnsureDir, PutFile, BackupCopy and RemoveFile are therefore only valid once
    /// Apply has begun the journal.
    /// </summary>
    private string backupDir = null!;
    private TxJournal journal = null!;
    /// <summary>
    /// The install record Apply builds: a new State on first install, otherwise what Clone returns
    /// for the record passed in. EnsureDir adds the folders it creates to it only when it is not
    /// null.
    /// </summary>
    private State? state;
    private string gamePlugins = null!;
    private string gameDir = null!;
    /// <summary>
    /// Set once the external installer exits with code 0. The failure message then says that
    /// component stays installed, because it is not part of what the journal undoes.
    /// </summary>
    private bool oxrmcRan;
    /// <summary>
    /// One anonymous entry per backup copy: original path, stored path, hash and reason. At commit
    /// it is serialised as manifest.json into the backup folder.
    /// </summary>
    private readonly List<object> manifest = new();
    /// <summary>
    /// Sentences appended to the success message; cleared at the start of each Apply.
    /// </summary>
    private readonly List<string> applyNotes = new();

    /// <summary>
    /// Builds the acceptance record for the text whose hash the caller showed. The time is
    /// converted to UTC and formatted as an ISO 8601 string ending in Z with the invariant culture,
    /// so the stamp reads the same on any locale. ExeVersion keeps three components of the payload
    /// version, for example 1.4.2.
    /// </summary>
    public State.LicenseRecord? LicenseRecordNow(string? shownSha256)
    {
        return new State.LicenseRecord
        {
            Version = "1.0",
            EffectiveDate = "October 17, 2026",
            Sha256 = shownSha256,
            AcceptedAtUtc = host.Now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
            ExeVersion = payload.Version.ToString(3),
        };
    }

    // Is something running that the install must not disturb?
    public static string? Running(Facts f, bool gameLink)
    {
        // the game first: closing it is the cheap action and it is what you meant
        if (f.GameRunning) return CloseGame;
        // The plugin program only blocks when the caller says this run touches it; null means
        // nothing is in the way.
        if (gameLink && f.GameLinkRunning) return CloseGameLink;
        return null;
    }

    // ------------------------------------------------------------------ planning

    public Plan MakePlan(Facts f, State? st, Mode mode)
    {
        // Repair needs no licence acceptance, while Install and Update do: Apply returns code 3
        // for those when LicenseAccepted is still null.
        var p = new Plan { Mode = mode, From = st?.Version, To = payload.Version,
                           LicenseRequired = mode != Mode.Repair };
        var checks = p.Checks;

        // Motion is the program that will drive the rig, worked out from facts, the record and the
        // command-line option. MotionBefore is what the record held, compared later for NeedState
        // and used by Describe to decide whether to show MotionLine.
        p.Motion = MotionChoice.Resolve(f, st, opt.Motion);
        p.MotionBefore = MotionChoice.OnRecord(st);
        p.GameLinkFound = f.GameLinkFound;
        p.SimHubFound = f.SimHubInstalled;
        p.SrsFound = f.SrsInstalled;
        // All three must hold for the plugin files to be planned: the plugin folder exists, the
        // program's settings file exists on this account, and it is on the beta branch. When any
        // one fails, the loop below skips every gamelink/ file and TrackerFileNote is not added.
        var touchesGl = f.GameLinkInstalled && f.SettingsDatExists && f.GameLinkOnBeta;
        p.GameLinkPieces = touchesGl;

        if (f.LauncherElevatedAlone)
            checks.Add(new CheckRow("This program", "Action needed",
                "Please start this normally (double-click it, not 'Run as administrator')."));

        // Verify returns the names of damaged parts of this program's payload; any entry gives an
        // "Action needed" row that lists them, joined with commas.
        var bad = payload.Verify();
        if (bad.Count > 0)
            checks.Add(new CheckRow("This file", "Action needed",
                "It is damaged (" + string.Join(", ", bad) + "). Please download it again."));

        checks.Add(f.SteamPath is not null ? new CheckRow("Steam", "OK", f.SteamPath)
            : new CheckRow("Steam", "Action needed",
                "Steam was not found. Install Steam and sign in, then run this again."));

        checks.Add(f.GameInstalled ? new CheckRow("FlatOut 4: Total Insanity VR", "OK", f.GameDir)
            : new CheckRow("FlatOut 4: Total Insanity VR", "Action needed",
                "Not installed in Steam. Install it from Steam and let it finish downloading."));
        // An installed game without its executable gets a second row under the same name, in
        // addition to the OK row above.
        if (f.GameInstalled && !f.GameExeFound)
            checks.Add(new CheckRow("FlatOut 4: Total Insanity VR", "Action needed",
                "Its Steam folder (" + f.GameDir + ") has no Flatout.exe. In Steam, " +
                "verify the game's files, then run this again."));

        checks.Add(GameLinkRow(f));
        if (f.GameLinkInstalled)
            checks.Add(f.GameLinkOnBeta
                ? new CheckRow("GameLink beta branch", "OK", "on the 'beta' branch")
                : new CheckRow("GameLink beta branch", "Note", GameLinkBetaNote));
        // The port passed in is the link port this install record uses, so SimHubRow compares
        // SimHub's configured port against that one rather than a fixed default.
        checks.Add(SimHubRow(f, MotionPorts.InUse(st).LinkSimHub));
        checks.Add(SrsRow(f));
        if (MotionChoice.Detect(f) == Motion.None)
            checks.Add(new CheckRow("Motion program", "Note", NoMotionProgram));
        checks.Add(!string.IsNullOrEmpty(f.OpenXrRuntime)
            ? new CheckRow("VR runtime", "OK", RuntimeName(f.OpenXrRuntime!))
            : new CheckRow("VR runtime", "Action needed",
                "Install SteamVR (or your headset's PC app) and run it once."));

        var fromOxrmcBundle =
            f.OxrmcVersion is not null &&
            Version.TryParse(f.OxrmcVersion, out var ov) &&
            ov == Version.Parse(Bundle.OxrmcVersion);
        // Exactly one motion-compensation row comes out of this chain, and its order decides which
        // problem is reported. The environment switch comes first because it overrides everything.
        // A missing install comes next, since it would also fail the registration check. Then come
        // registration, the missing settings file (split by whether the bundled version is
        // installed), and finally the layer's own on/off flag.
        if (f.OxrmcDisabledByEnv)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is switched off by the Windows setting " +
                "DISABLE_XR_APILAYER_NOVENDOR_motion_compensation. Remove that " +
                "setting, then run this again."));
        else if (f.OxrmcNeedsInstall)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Needed",
                "will be installed (version 0.3.10.0)" +
                (f.OxrmcVersion is not null ? "; you have " + f.OxrmcVersion : "")));
        else if (f.OxrmcLayerEnabled is null || f.OxrmcLibrary is null)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is installed but not registered with OpenXR (or its layer file is " +
                "missing). Reinstall it, then run this again."));
        else if (!f.OxrmcGlobalIniExists && fromOxrmcBundle)
        {
            // the bundled version is in place but its own settings file is not:
            // running its installer once more puts the file back
            p.OxrmcReinstallForIni = true;
            // Re-running the installer is planned only for the bundled version, since that
            // installer is what puts its own file back. Another version gets the "Action needed"
            // row just below instead.
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Needed",
                "its own settings file is missing, so it would not start; its " +
                "installer (version 0.3.10.0) will run again to " +
                "put it back"));
        }
        else if (!f.OxrmcGlobalIniExists)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "Its own settings file (" + paths.OxrmcGlobalIni + ") is missing, so it " +
                "would not start. Reinstall OpenXR-MotionCompensation from its GitHub " +
                "page, then run this again."));
        else
            checks.Add(f.OxrmcLayerEnabled == false
                ? new CheckRow("OpenXR-MotionCompensation", "Note",
                    "version " + f.OxrmcVersion + ", but its layer is switched off for VR " +
                    "games, so the world would move with the chair. Reinstall it from " +
                    "its GitHub page, then run this again.")
                : new CheckRow("OpenXR-MotionCompensation", "OK", "version " + f.OxrmcVersion));

        // This check runs apart from the chain above, so it can appear alongside that row. It
        // needs the settings file to exist and a value to have been read, and any value other than
        // "1" (for example "0" or "true") gives the row.
        if (!f.OxrmcDisabledByEnv && f.OxrmcGlobalIniExists && f.OxrmcGlobalEnabled is not null &&
            f.OxrmcGlobalEnabled != "1")
            checks.Add(new CheckRow("Motion compensation settings", "Action needed",
                "It is switched off for every game in its own settings file (" +
                paths.OxrmcGlobalIni + ", [startup] enabled = " + f.OxrmcGlobalEnabled +
                "), so it would be off in this game too. Open that file in Notepad, " +
                "set the line to enabled = 1, save it, then run this again."));

        // GameLink's motion-compensation data file, switched off in GameLink's
        // own settings: OXRMC's YAW tracker reads that file
        if (touchesGl && f.GameLinkTrackerFileOn == false)
            p.Notes.Add(TrackerFileNote);

        // A running game blocks here at planning time; Apply checks again with fresh facts through
        // Running.
        if (f.GameRunning)
            checks.Add(new CheckRow("The game", "Action needed", CloseGame));

        // A note appears only when the build id is known and differs from the tested one; an
        // unknown build id adds nothing.
        if (f.GameBuildId is not null && f.GameBuildId != Bundle.TestedGameBuildId)
            p.Notes.Add("The game has updated since this package was tested. " +
                        "If motion stops working, look for a newer version of this package.");

        // st is null only on a first install, and that drives the form and the file actions below.
        var first = st is null;
        // The form follows the resolved choice when that program is installed, otherwise whatever
        // MotionChoice.Detect finds.
        var motionNow = MotionChoice.Installed(f, p.Motion) ? p.Motion : MotionChoice.Detect(f);
        // On an update or repair, the form already in place is kept when the record has one;
        // otherwise the form comes from motionNow.
        p.OxrmcForm = (first ? null : st!.FormInPlace) ?? State.FormFor(motionNow);
        foreach (var pf in payload.Installable.ToList())
        {
            // the GameLink plugin is only ever offered where GameLink is and
            // actually works; on another PC the package installs the rest and an
            // update finds the plugin present and offers it
            if (pf.Rel.StartsWith("gamelink/", StringComparison.Ordinal) && !touchesGl) continue;

            // A null target means this file has no place on this PC, so it is left out of Files
            // entirely rather than planned as skipped.
            var target = paths.TargetFor(pf.Rel, f.GamePluginsDir, f.GameDir);
            if (target is null) continue;
            // From here on the form-substituted content is what is hashed, written and recorded,
            // not the shared default.
            var content = ContentFor(pf, p.OxrmcForm);
            var step = new FileStep
            {
                File = pf,
                Content = content,
                Target = target,
                CurrentSha = Hash.Sha256File(host, target),
                Tunable = Payload.IsTunable(pf.Rel),
            };
            var old = st?.FileFor(pf.Rel);
            // The first match wins. Equal hashes give Same, a missing target gives Create, and a
            // first install or a file with no record gives Replace, even for tuning files, since
            // there is nothing to tell a user edit from a foreign file. For example, with a tuning
            // file recorded as A, on disk B and in the package C, changedByUser and newerInPackage
            // are both true. Update then replaces it, while Install or Repair keeps it unless
            // ResetTuned is set.
            if (step.CurrentSha == content.Sha256) step.Action = FileAction.Same;
            else if (step.CurrentSha is null) step.Action = FileAction.Create;
            else if (first || old is null) step.Action = FileAction.Replace;
            else if (step.Tunable)
            {
                // The player changed the file when the disk no longer matches what this package
                // last wrote.
                var changedByUser = old.Sha256 != step.CurrentSha;
                // The package has a newer version when what it last wrote differs from what it
                // would write now.
                var newerInPackage = old.Sha256 != content.Sha256;
                // Update brings in this package's newer version of a tuning file
                // (the player's copy goes to the backup folder); otherwise a
                // tuning file the player changed is kept unless a reset is asked for
                if (mode == Mode.Update && newerInPackage) step.Action = FileAction.Replace;
                else if (changedByUser && !opt.ResetTuned) step.Action = FileAction.KeepTuned;
                else step.Action = FileAction.Replace;
            }
            else step.Action = FileAction.Replace;
            // Every planned file, Same and KeepTuned included, goes into Files. Describe and Apply
            // read Writes for the ones that actually change.
            p.Files.Add(step);
            // A recorded target that is a different path from today's target marks the file as
            // moved, so Apply rewrites its record even when its content is unchanged.
            if (old?.Target is not null && !SamePath(old.Target, target))
                p.MovedTargets.Add(pf.Rel);
        }
        // Checked after the file loop. The plugin program being open only adds this row when the
        // finished plan touches it.
        if (p.TouchesGameLink && f.GameLinkRunning)
            checks.Add(new CheckRow("GameLink", "Action needed", CloseGameLink));
        // The external installer runs for a fresh install or the settings-file case, and never
        // while the environment switch turns the layer off.
        p.NeedOxrmc = (f.OxrmcNeedsInstall || p.OxrmcReinstallForIni) && !f.OxrmcDisabledByEnv;
        // True when a file already in the Downloads folder matches the pin.
        p.OxrmcCached = CachedValid(OxrmcItem);
        // If any one of the three shortcuts is missing, Apply rewrites all three.
        p.NeedShortcuts = !host.FileExists(paths.DesktopLink) ||
                          !host.FileExists(paths.StartMenuLink) ||
                          !host.FileExists(paths.StartMenuUninstallLink);
        // Copy this program only when it is not already running from the installed path, and the
        // installed copy is missing or its SHA-256 differs from the running bytes.
        p.NeedSelfCopy = !SamePath(host.SelfExePath, paths.InstalledExe) &&
                         (!host.FileExists(paths.InstalledExe) ||
                          Hash.Sha256File(host, paths.InstalledExe) !=
                          Hash.Sha256(host.SelfExeBytes()));
        // The record must be rewritten on a first install, a new bundle version, a changed motion
        // program (a missing earlier choice counts as Motion.None) or a changed form.
        p.NeedState = first || st!.BundleVersion != payload.Version.ToString(3) ||
                      MotionChoice.Id(p.Motion) != MotionChoice.Id(p.MotionBefore ?? Motion.None) ||
                      st.OxrmcForm != p.OxrmcForm;
        // Reset to standard settings: the kept forms of the game's
        // motion-compensation ini go, so the next setup works from the
        // standard settings; a backup copy of each is kept
        if (!first && opt.ResetTuned)
            p.KeptFormsOut.AddRange(from fm in new[] { "gamelink", "own" }
                                    select Player.KeptForm(paths, fm)
                                    into kept
                                    where host.FileExists(kept)
                                    select kept);
        // Apply needs the Facts this plan came from as well as the plan, since it falls back to
        // them for folders the fresh facts no longer report.
        return p;
    }

    // the device form of one payload: files whose bytes are form-specific are
    // substituted with the one matching the chosen motion program; every other
    // byte is shared. The substituted content is what gets hashed and recorded.
    private PayloadFile ContentFor(PayloadFile pf, string form) =>
        pf.Rel == Bundle.OxrmcGameIniRel && payload.Get(State.FormRel(form)) is { } b
            ? b
            : pf;

    private static CheckRow GameLinkRow(Facts f)
    {
        // The checks go from the broadest to the narrowest, so only the first problem found is
        // reported, and only a program that passes all three gets the OK row with its folder.
        if (!f.GameLinkFound)
            return new CheckRow("YawVR GameLink", "Note",
                "not found on this PC (needed only if GameLink drives your rig).");
        if (!f.GameLinkInstalled)
            return new CheckRow("YawVR GameLink", "Note",
                "found, but its plugin folder is missing. Open GameLink once, then " +
                "press Repair on this program's Play page to add its motion plugin.");
        if (!f.SettingsDatExists)
            return new CheckRow("YawVR GameLink", "Note",
                "found, but it has not been opened yet on this Windows account. Open " +
                "GameLink once and connect your chair, then press Repair on this " +
                "program's Play page to add its motion plugin.");
        return new CheckRow("YawVR GameLink", "OK", f.GameLinkDir!);
    }

    private static CheckRow SrsRow(Facts f)
    {
        // A missing program is only a note, because the bridge files are planned regardless of
        // whether it is there.
        if (!f.SrsInstalled)
            return new CheckRow("Sim Racing Studio", "Note",
                "not found on this PC (needed only if Sim Racing Studio drives your " +
                "rig). The motion link is set up anyway and waits for it.");
        return new CheckRow("Sim Racing Studio", "OK",
            "found" + (f.SrsVersion is not null ? " (version " + f.SrsVersion + ")" : ""));
    }

    private static CheckRow SimHubRow(Facts f, int linkPort)
    {
        // A missing SimHub is a note; when found, its version is shown only if it was read.
        if (!f.SimHubInstalled)
            return new CheckRow("SimHub", "Note",
                "not found on this PC (needed only if SimHub drives your rig).");
        var ver = f.SimHubVersion is not null ? " (version " + f.SimHubVersion + ")" : "";
        // A Note appears only when SimHub's DiRT port is known and differs from the link port, for
        // example 5001 against 5000. An unknown port, or the same one, gives OK.
        return f.SimHubDirtPort is { } port && port != linkPort
            ? new CheckRow("SimHub", "Note", "found" + ver + ". " + SimHubPortText(port, linkPort))
            : new CheckRow("SimHub", "OK", "found" + ver);
    }

    // the plain instruction the SimHub note carries: the port SimHub already
    // listens on, and the one to change it to
    internal static string SimHubPortText(int? now, int linkPort) =>
        $"SimHub reads FlatOut 4 VR as \"DiRT Rally\" from the motion link on UDP " +
        $"port {linkPort}" +
        (now is { } p ? " (SimHub's DiRT Rally port is " + p + " now)" : "") +
        $". In SimHub, open the DiRT Rally game settings and set its UDP port to " +
        $"{linkPort}. This package never changes SimHub's settings.";

    private static string RuntimeName(string json)
    {
        // Lower-cased first, so these tests ignore case. The first match wins, and an unknown
        // runtime file shows its own file name unchanged.
        var n = Path.GetFileName(json).ToLowerInvariant();
        if (n.StartsWith("steamxr")) return "SteamVR";
        if (n.Contains("oculus")) return "Meta Quest Link";
        if (n.Contains("virtualdesktop")) return "Virtual Desktop";
        if (n.Contains("pimax")) return "Pimax";
        if (n.Contains("wmr") || n.Contains("mixedreality")) return "Windows Mixed Reality";
        return Path.GetFileName(json);
    }

    // Do two paths name the same file? Compared as full paths, ignoring case.
    private static bool SamePath(string? a, string? b)
    {
        // A null on either side counts as different.
        if (a is null || b is null) return false;
        // A path that Path.GetFullPath rejects also counts as different. For MakePlan that means a
        // moved target, or a self-copy being needed.
        try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Is this shortcut already ours (a previous run of this package put it
    // there)? Our own shortcuts are never noted as "already there before".
    private bool IsOurShortcut(string lnk) =>
        host.FileExists(lnk) && SamePath(host.ShortcutTarget(lnk), paths.InstalledExe);

    private bool CachedValid(DownloadItem item)
    {
        // A new Downloader is made for each check; the file tested is the item's FileName inside
        // the Downloads folder.
        var dl = new Downloader(host, paths, log);
        return dl.Matches(item, Path.Combine(paths.Downloads, item.FileName));
    }

    // ---------------------------------------------------------------- describe

    public List<string> Describe(Plan plan)
    {
        // The lines come out in this order, and each is added only when the plan has that kind of
        // change.
        var lines = new List<string>();
        // Both versions are printed with three components; this line is only added in Update mode.
        if (plan.Mode == Mode.Update)
            lines.Add($"Update from v{plan.From!.ToString(3)} to v{plan.To!.ToString(3)}.");
        // MotionLine is shown on a first setup (no program on record) and on every update.
        if (plan.MotionBefore is null || plan.Mode == Mode.Update)
            lines.Add(MotionLine);
        // There are two wordings: putting back the missing settings file, or a fresh install. Both
        // end with the steps the external installer will ask for.
        if (plan.NeedOxrmc)
            lines.Add((plan.OxrmcReinstallForIni
                ? "Run the installer of OpenXR-MotionCompensation 0.3.10.0 " +
                  "again, to put back its missing settings file. "
                : "Install OpenXR-MotionCompensation 0.3.10.0 " +
                  "(by BuzzteeBear, licence: GNU LGPL 2.1) from its official GitHub page. ") +
                OxrmcInstallerSteps);
        // Only plugin files that will actually be written count. The backup remark appears when at
        // least one of them replaces an existing file.
        var gl = plan.Writes.Where(s => s.File.Rel.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal)).ToList();
        if (gl.Count > 0)
            lines.Add("Add the FlatOut 4 VR motion plugin to GameLink." +
                      (gl.Any(s => s.Action == FileAction.Replace) ? " The one already there is backed up and replaced." : "") +
                      " GameLink's own settings are never changed.");
        // The bridge executable and its tuning file get separate lines, because a tuning file kept
        // as the player's own is not in Writes while the executable may be.
        var br = plan.Writes.Where(s => s.File.Rel.StartsWith("bridge/", StringComparison.Ordinal)).ToList();
        if (br.Any(s => s.File.Rel == Bundle.BridgeExeRel))
            lines.Add("Put the motion link (the EVROVO Telemetry Bridge, which sends " +
                      "the game's motion to Sim Racing Studio or SimHub) in " + paths.Bridge +
                      ". With Sim Racing Studio or SimHub chosen on the Play page, Play " +
                      "starts it out of sight once the game is running, and it closes by " +
                      "itself when the game closes.");
        if (br.Any(s => s.File.Rel == Bundle.BridgeTuningRel))
            lines.Add("Put its motion settings file (" + Path.GetFileName(Bundle.BridgeTuningRel) +
                      ") there too." +
                      (br.Any(s => s.File.Rel == Bundle.BridgeTuningRel && s.Action == FileAction.Replace)
                          ? " Your current one is backed up first." : ""));
        // The per-game motion-compensation file line gets the backup remark only when one of those
        // writes replaces a file.
        if (plan.Writes.Any(s => s.File.Rel.StartsWith("oxrmc/", StringComparison.Ordinal)))
            lines.Add(OxrmcLine +
                      (plan.Writes.Any(s => s.File.Rel.StartsWith("oxrmc/", StringComparison.Ordinal) &&
                                            s.Action == FileAction.Replace)
                          ? " Your current file for this game is backed up first." : ""));
        // Kept tuning files are read from Files, not Writes, since they are not written at all.
        foreach (var s in plan.Files.Where(s => s.Action == FileAction.KeepTuned))
            lines.Add($"Keep your own changes to {Path.GetFileName(s.Target)} " +
                      "(tick 'Reset to the standard settings' to replace it).");
        if (plan.KeptFormsOut.Count > 0)
            lines.Add("Let go of your own changes to this game's motion-compensation file " +
                      "for the motion program that is not chosen now (a copy is kept in " +
                      "the backups).");
        if (plan.MovedTargets.Count > 0)
            lines.Add($"Note the new place of {plan.MovedTargets.Count} file(s) in the " +
                      "install record (they are no longer where they were installed; for " +
                      "example, GameLink was moved to another Steam library), so Play and " +
                      "Uninstall look there.");
        if (plan.NeedShortcuts)
            lines.Add("Put \"FlatOut 4 VR Motion\" on your desktop and in the Start menu.");
        // The manual or licence being written, or this program needing to be copied, gives the
        // same single line.
        if (plan.Writes.Any(s => s.File.Rel.StartsWith("docs/", StringComparison.Ordinal) ||
                                 s.File.Rel == Bundle.LicenseFile) || plan.NeedSelfCopy)
            lines.Add($"Copy this program, its manual and the license agreement to {paths.Install}.");
        // A plan whose only line is MotionLine while NothingToDo holds counts as having nothing to
        // change; the closing line then says so instead of naming the backup folder.
        var done = lines.Count == 1 && lines[0] == MotionLine && plan.NothingToDo;
        if (lines.Count == 0 || done)
            lines.Add("Everything is already in place. Nothing needs to change.");
        else
            lines.Add($"Everything that is changed is backed up to {paths.Backups}. " +
                      "'Uninstall' puts it all back and removes everything this package added.");
        return lines;
    }

    /// <summary>
    /// Used in the failure message whenever the Downloads folder still holds files.
    /// </summary>
    internal static string KeptDownloads(string installFolder) =>
        "The files already downloaded are kept in " + installFolder +
        " for the next try, with a log of this run.";

    // ----------------------------------------------------------------- apply

    private string BackupDirNow()
    {
        // The backup folder is created on first use, so a run that backs up nothing leaves none.
        // Apply checks DirExists(backupDir) before it writes the manifest.
        EnsureDir(backupDir);
        return backupDir;
    }

    // Where a backup of this path goes, relative to the backup folder
    private string BackupRel(string path)
    {
        // This maps a path into the backup folder under a label for the first known root that
        // contains it. Under requires the root plus a separator, so a root of C:\Game does not
        // claim C:\Game2\x. For example, a file at <AppData>\A\b.ini maps to APPDATA\A\b.ini. With
        // no root matching, D:\Tools\c.txt maps to D\Tools\c.txt: the colon is dropped and the
        // leading separator trimmed. A null gamePlugins or gameDir simply does not match.
        var full = Path.GetFullPath(path);
        char sep = Path.DirectorySeparatorChar;

        string? Under(string? root, string label)
        {
            if (root is null ||
                !full.StartsWith(Path.GetFullPath(root).TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase))
                return null;
            return Path.Combine(label, full[(Path.GetFullPath(root).TrimEnd(sep).Length + 1)..]);
        }

        return Under(paths.AppData, "APPDATA")
            ?? Under(paths.LocalAppData, "LOCALAPPDATA")
            ?? Under(gamePlugins, "GameLink-Gameplugins")
            ?? Under(gameDir, "FlatOut4VR")
            ?? full.Replace(":", "").TrimStart(sep);
    }

    private (string ToPath, string Sha) BackupCopy(string path, string why)
    {
        // The folders on the way to the copy are made through EnsureDir, so they are journaled as
        // well.
        var dest = Path.Combine(BackupDirNow(), "files", BackupRel(path));
        EnsureDir(Path.GetDirectoryName(dest)!);
        var bytes = host.ReadAllBytes(path);
        host.WriteAllBytesDurable(dest, bytes);
        var sha = Hash.Sha256(bytes);
        // The copy is read back and compared to the hash of the bytes read, and the run stops with
        // code 6 rather than relying on a backup that did not stick.
        if (Hash.Sha256File(host, dest) != sha)
            throw new ApplyError(6, $"The backup copy of {path} did not read back correctly.");
        // The returned path and hash are what the journal's restore-file step uses to put the file
        // back.
        manifest.Add(new { original = path, stored = dest, sha256 = sha, why });
        return (dest, sha);
    }

    // create a folder, and add it to the journal BEFORE creating it, so a crash
    // in the middle of this can be undone too
    private void EnsureDir(string dir)
    {
        // This walks up from dir collecting each folder that does not exist, then reverses the
        // list so parents are created first. For example, with only A present, A\B\C gives [A\B\C,
        // A\B], which is then created as A\B and then A\B\C. Each folder's undo step is journaled
        // before it is created, and it is added to state.CreatedDirs once only, ignoring case.
        var missing = new List<string>();
        for (var d = dir; d is not null && !host.DirExists(d); d = Path.GetDirectoryName(d))
            missing.Add(d);
        missing.Reverse();
        foreach (var d in missing)
        {
            journal.Add(new UndoStep { Kind = "remove-empty-dir", Target = d });
            host.CreateDir(d);
            if (state is not null && !state.CreatedDirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                state.CreatedDirs.Add(d);
        }
    }

    // Write a file so that what is there is exactly what was meant. A file
    // another program holds open, or one set to read-only, is refused by
    // Windows. The copy left at its staging name is taken back off in that
    // case, and the person is given a sentence they can act on instead of a
    // framework error.
    private void WriteVerified(string target, byte[] data)
    {
        EnsureDir(Path.GetDirectoryName(target)!);
        // The staging file sits beside the target, and the target is only touched by the move
        // after the data has been written in full.
        var tmp = target + ".evrovo-tmp";
        try
        {
            host.WriteAllBytesDurable(tmp, data);
            host.MoveFile(tmp, target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cleanup of the staging file may fail without hiding the original error; only
            // GuardViolation escapes it.
            try { host.MakeWritable(tmp); host.DeleteFile(tmp); } catch (GuardViolation) { throw; } catch { /* keep first error */ }
            throw new ApplyError(6,
                $"Windows would not let this program change {target} " +
                $"({e.Message.TrimEnd('.')}). If another program has it open, close " +
                "that program; if the file is set to read-only, clear that. Then run " +
                "this again.", e);
        }
        // read back what is actually there, never what was meant
        var want = Hash.Sha256(data);
        // The hash is taken from the file on disk after the move, so a write that did not stick is
        // caught here as code 6.
        var got = Hash.Sha256File(host, target);
        if (want != got)
            throw new ApplyError(6,
                $"Writing {target} did not stick (read back {Hash.Short(got)}, wrote {Hash.Short(want)}).");
    }

    private (string? Backup, string? Sha, int? Attrs) PutFile(string target, byte[] data, string why)
    {
        string? backup = null, backupSha = null;
        int? markKept = null;
        // An existing file gets its attributes recorded, a verified backup and a restore-file
        // step; a new file gets a delete-file step. Either way the journal step is written before
        // WriteVerified changes anything.
        if (host.FileExists(target))
        {
            markKept = Undo.MarksToKeep(host, target);
            (backup, backupSha) = BackupCopy(target, why);
            journal.Add(new UndoStep { Kind = "restore-file", Target = target,
                                       From = backup, Sha256 = backupSha, Attributes = markKept });
        }
        else
        {
            journal.Add(new UndoStep { Kind = "delete-file", Target = target });
        }
        WriteVerified(target, data);
        log.Write($"wrote {target} sha256 {Hash.Sha256(data)}");
        // The backup path, hash and attributes are handed to Record; they are null when there was
        // no file before.
        return (backup, backupSha, markKept);
    }

    // Last look before a risky step: say so rather than dying partway through.
    private void EnsureStillClosed(bool gameLink)
    {
        // The plugin program is checked first and only when asked; the game is checked every time.
        var hit = gameLink && host.Processes(Bundle.GameLinkProcess).Count > 0 ? "GameLink was started"
                : host.Processes(Bundle.GameProcess).Count > 0 ? "The game was started" : null;
        if (hit is not null)
            throw new ApplyError(6, hit + " while this was installing, so it stopped. " +
                                    "Close it, then run this again.");
    }

    // remove one file, keeping a copy and recording the undo first (file + hash)
    private void RemoveFile(string target, string why)
    {
        // Attributes are recorded and a verified copy is made before the journal step. The
        // read-only mark is then cleared so the delete is not refused.
        var kept = Undo.MarksToKeep(host, target);
        var (b, sha) = BackupCopy(target, why);
        journal.Add(new UndoStep { Kind = "restore-file", Target = target, From = b, Sha256 = sha, Attributes = kept });
        host.MakeWritable(target);
        host.DeleteFile(target);
        log.Write($"took out {target}");
    }

    private void Record(FileStep step, (string? Backup, string? Sha, int? Attrs) stepResult)
    {
        var (backup, backupSha, markKept) = stepResult;
        // A file seen for the first time gets a record with its original backup. A later run only
        // updates Target and Sha256, so the backup from before this package first touched the file
        // is kept.
        var rec = state!.FileFor(step.File.Rel);
        if (rec is null)
        {
            rec = new State.FileRecord
            {
                Payload = step.File.Rel,
                Target = step.Target,
                Tunable = step.Tunable,
                ExistedBefore = backup is not null,
                OriginalBackup = backup,
                OriginalSha256 = backupSha,
                OriginalAttributes = backup is null ? null : markKept,
            };
            state.Files.Add(rec);
        }
        rec.Target = step.Target;
        rec.Sha256 = step.Content.Sha256;
    }

    public RunResult Apply(Plan plan, Facts planFacts, State? st, IUi? ui)
    {
        // The facts are gathered again because time has passed since the plan was shown; the state
        // of the PC now is what decides whether to start.
        var facts = Locator.Gather(host, paths);

        // Each refusal up to the journal returns before anything on disk is changed: code 2 for
        // something running, an elevated start or a leftover journal, and code 3 for a missing
        // licence.
        var closed = Running(facts, plan.TouchesGameLink)
                     ?? (facts.LauncherElevatedAlone
                         ? "Please start this normally (double-click it, not 'Run as administrator')."
                         : null);
        if (closed is not null)
            return new RunResult(2, closed + " Then run this again. Nothing was changed.");

        // A journal left by an earlier run must be undone first, so this run will not start on top
        // of it.
        if (TxJournal.Exists(host, paths))
            return new RunResult(2,
                "An earlier run did not finish. Start this program again: it first puts " +
                "back what that run changed. Nothing was changed.");

        if (plan.LicenseRequired && plan.LicenseAccepted is null)
            return new RunResult(3,
                "The EVROVO Studios License Agreement was not accepted. Nothing was changed.");

        // Per-run fields are reset so nothing from an earlier call reaches this run's manifest,
        // message or installer flag.
        manifest.Clear();
        applyNotes.Clear();
        oxrmcRan = false;
        // The fresh facts are preferred and the planning facts are the fallback. These two folders
        // give BackupRel its labels.
        gamePlugins = facts.GamePluginsDir ?? planFacts?.GamePluginsDir!;
        gameDir = facts.GameDir ?? planFacts?.GameDir!;

        var first = st is null;
        // The new record gets its install time with the invariant sortable format "s", for example
        // 2000-01-31T09:30:00.
        state = first ? new State { InstalledAt = host.Now.ToString("s", Inv) } : st!.Clone();
        var mode = plan.Mode;

        // Missing ancestors of the install folder are collected outermost first (Insert at 0); the
        // first of them goes into the journal header as CreatedTop.
        var hadInstallFolder = host.DirExists(paths.Install);
        var createdTop = new List<string>();
        for (var d = paths.Install; d is not null && !host.DirExists(d); d = Path.GetDirectoryName(d))
            createdTop.Insert(0, d);
        // The backup folder is named after the time and mode, for example yyyyMMdd-HHmmss-update.
        // If that name is taken, -2, -3 and so on are tried until one is free.
        var stamp = host.Now.ToString("yyyyMMdd-HHmmss", Inv) + "-" + mode.ToString().ToLowerInvariant();
        backupDir = Path.Combine(paths.Backups, stamp);
        for (var i = 2; host.DirExists(backupDir); i++)
            backupDir = Path.Combine(paths.Backups, stamp + "-" + i);

        try
        {
            // The install folder is created before the journal is begun, and the header names the
            // outermost folder created, so a rollback can remove the folders this run made.
            if (!hadInstallFolder)
                host.CreateDir(paths.Install);
            journal = TxJournal.Begin(host, paths, log, new JournalHeader
            {
                Job = mode.ToString(),
                StartedAt = host.Now.ToString("s", Inv),
                BackupDir = backupDir,
                CreatedTop = createdTop.FirstOrDefault(),
            });
        }
        catch (Exception e) when (e is not GuardViolation)
        {
            // If the journal could not begin, the empty folders just created are cleared on a
            // best-effort basis and code 6 is returned; only GuardViolation is let through.
            if (createdTop.Count > 0)
                try { Undo.CleanEmpty(host, createdTop[0]); } catch (GuardViolation) { throw; } catch { /* best effort */ }
            return new RunResult(6, "Could not start: " + e.Message.TrimEnd('.') + ". Nothing was changed.");
        }
        // the folders this run created are noted in the install record
        foreach (var d in createdTop)
            if (!state.CreatedDirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                state.CreatedDirs.Add(d);

        try
        {
            // This is noted only on a first install, so later runs keep the first answer.
            if (first)
                state.GameLinkProfileExistedBefore = host.FileExists(paths.GameLinkProfile);

            // The Downloads folder is made through EnsureDir, so it is journaled before the
            // download writes into it.
            if (plan.NeedOxrmc)
                EnsureDir(paths.Downloads);
            var downloader = new Downloader(host, paths, log);
            string? oxrmcExe = null;
            // The installer file is obtained and checked before anything of the package itself is
            // written.
            if (plan.NeedOxrmc) oxrmcExe = Obtain(downloader, OxrmcItem, opt.OxrmcInstaller, ui);

            // Run the OpenXR-MotionCompensation installer before the package's
            // own files are written, and note whether this package installed it
            if (plan.NeedOxrmc)
            {
                RunOxrmcInstaller(downloader, oxrmcExe!, ui);
                // Once true, this stays true. It is set only when no version was present before
                // this run, so re-running the installer for its settings file leaves the flag as
                // it was.
                state.OxrmcInstalledByUs = state.OxrmcInstalledByUs || facts.OxrmcVersion is null;
            }

            if (ui is not null) ui.Status("Setting up the files...");

            // The GameLink game-folder files are the one place this writes into
            // another program's folder, so last look before they change.
            EnsureStillClosed(plan.TouchesGameLink);
            // An idle bridge of ours is ended first, so its files can be replaced.
            if (plan.TouchesBridge) MotionLink.EndIdleOurs(host, paths, log);

            // Taken as lists before the loops, so the work done does not depend on the plan
            // changing under them.
            var writes = plan.Writes.ToList();
            var keepThem = plan.Files.Where(s => s.Action == FileAction.Same).ToList();

            foreach (var s in writes)
            {
                // The reason in the backup manifest is "replaced by" plus the payload path, or
                // "new".
                var r = PutFile(s.Target, s.Content.Bytes(),
                    s.Action == FileAction.Replace ? "replaced by " + s.Content.Rel : "new");
                Record(s, r);
            }
            // files already in place: noted (with a copy), so the uninstall leaves
            // them where they were
            foreach (var s in keepThem.Where(s => state.FileFor(s.File.Rel) is null))
            {
                var kept = Undo.MarksToKeep(host, s.Target);
                var (b, sha) = BackupCopy(s.Target, "there before this package, byte for byte its own file");
                log.Write("already in place, found there (noted as there before; the uninstall leaves it): " + s.Target);
                state.Files.Add(new State.FileRecord
                {
                    Payload = s.File.Rel, Target = s.Target, Sha256 = s.Content.Sha256,
                    Tunable = s.Tunable, ExistedBefore = true, OriginalBackup = b, OriginalSha256 = sha,
                    OriginalAttributes = kept,
                });
            }
            // the game's other form of its motion-compensation file, on Reset
            foreach (var keptForm in plan.KeptFormsOut)
                if (host.FileExists(keptForm))
                    RemoveFile(keptForm, "your own changes to a form of this game's motion-compensation file " +
                        "(Reset to the standard settings)");
            // updated records for anything moved since the last install, before
            // Play or Uninstall walks the list
            foreach (var s in plan.Files.Where(s => plan.MovedTargets.Contains(s.File.Rel)))
            {
                var rec = state.FileFor(s.File.Rel);
                if (rec is not null && !SamePath(rec.Target, s.Target))
                {
                    log.Write($"moved since the install: {rec.Target} -> {s.Target} (record updated)");
                    rec.Target = s.Target;
                }
            }
            // The launcher goes through PutFile but not Record, so it is journaled and backed up
            // without getting a file record.
            if (plan.NeedSelfCopy)
                PutFile(paths.InstalledExe, host.SelfExeBytes(), "launcher");

            // Each shortcut gets its journal step before it is written, like the files, and is
            // listed in state.Shortcuts once, ignoring case.
            if (plan.NeedShortcuts)
                // play and uninstall shortcuts, each written whole
                foreach (var (lnk, args, desc) in new[]
                         {
                             (paths.DesktopLink, "", "Play FlatOut 4 VR with motion"),
                             (paths.StartMenuLink, "", "Play FlatOut 4 VR with motion"),
                             (paths.StartMenuUninstallLink, "--uninstall", "Uninstall FlatOut 4 VR + Motion"),
                         })
                {
                    // an existing shortcut with that name is noted and restored
                    // on the uninstall, with its own backup copy
                    if (host.FileExists(lnk))
                    {
                        var kept = Undo.MarksToKeep(host, lnk);
                        var (b, sha) = BackupCopy(lnk, "shortcut");
                        journal.Add(new UndoStep { Kind = "restore-file", Target = lnk,
                                                   From = b, Sha256 = sha, Attributes = kept });
                        // A shortcut that was there before goes into ShortcutOriginals only once,
                        // and only when it is not ours, so the uninstall can put back the one that
                        // was there before this package.
                        if (!state.Shortcuts.Contains(lnk, StringComparer.OrdinalIgnoreCase) &&
                            !state.ShortcutOriginals.ContainsKey(lnk) && !IsOurShortcut(lnk))
                            state.ShortcutOriginals[lnk] = b;
                    }
                    else
                    {
                        journal.Add(new UndoStep { Kind = "delete-file", Target = lnk });
                    }
                    EnsureDir(Path.GetDirectoryName(lnk)!);
                    // The shortcut is created with the installed program as target and the install
                    // folder as working directory. The catch also takes COMException, so any of
                    // these failures becomes the same plain sentence.
                    try { host.CreateShortcut(lnk, paths.InstalledExe, args, paths.Install, desc); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException)
                    {
                        throw new ApplyError(6,
                            $"Windows would not let this program change {lnk} " +
                            $"({e.Message.TrimEnd('.')}). If another program has it open, close " +
                            "that program; if the file is set to read-only, clear that. Then run " +
                            "this again.");
                    }
                    if (!state.Shortcuts.Contains(lnk, StringComparer.OrdinalIgnoreCase))
                        state.Shortcuts.Add(lnk);
                }

            // The record takes the bundle version, motion program, form and licence only now,
            // after every file step has succeeded.
            state.BundleVersion = payload.Version.ToString(3);
            state.MotionProgram = MotionChoice.Id(plan.Motion);
            state.OxrmcForm = plan.OxrmcForm;
            if (plan.LicenseAccepted is not null)
                state.License = plan.LicenseAccepted;
            state.UninstallIncomplete = false;
            if (!first) state.UpdatedAt = host.Now.ToString("s", Inv);

            // the commit point: the record of the install. Until this lands, the
            // journal puts this run back if anything stops it
            if (host.DirExists(backupDir))
            {
                host.WriteAllBytesDurable(Path.Combine(backupDir, "manifest.json"),
                    Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })));
                if (!state.Backups.Contains(backupDir)) state.Backups.Add(backupDir);
            }
            // Writing the record through PutFile backs up the previous record and journals its
            // restore. Once it lands, committing the journal ends the run; a failure between the
            // two is still rolled back.
            PutFile(paths.StateFile, state.ToBytes(), "install record before this run");

            journal.Commit();
            log.Write("committed");
            var say = mode switch
            {
                Mode.Update => $"Updated to v{payload.Version.ToString(3)}.",
                Mode.Install => "Done. Use the 'FlatOut 4 VR Motion' icon to play.",
                _ => "Repaired.",
            };
            if (applyNotes.Count > 0) say += " " + string.Join(" ", applyNotes);
            return new RunResult(0, say);
        }
        catch (Exception e)
        {
            // Any failure after the journal began lands here, and the rollback runs before the
            // error is classified.
            log.Write("FAILED: " + e.Message + " - undoing this run");
            var undo = journal.Rollback(paths);
            // GuardViolation is rethrown after the rollback, so it is never turned into a result
            // code.
            if (e is GuardViolation) throw;      // a bug, not a yes/no
            // The exit code comes from the error: ApplyError keeps its own code, a hash mismatch
            // gives 5, a failed download gives 4, and anything else gives 6.
            var code = e is ApplyError a ? a.Code
                     : e is HashMismatchException ? 5
                     : e is DownloadFailedException ? 4
                     : 6;
            var msg0 = e is ApplyError or HashMismatchException or DownloadFailedException
                ? e.Message
                : "Something went wrong: " + e.Message.TrimEnd('.') + ".";
            // What the person can see after this. The files they chose are in
            // the Downloads folder; that fact is said every time it is true
            var kept = host.DirExists(paths.Downloads) &&
                       host.ListFiles(paths.Downloads, "*", false).Any();
            var saved = new List<string>();
            if (oxrmcRan) saved.Add("OpenXR-MotionCompensation stays installed.");
            if (kept) saved.Add(KeptDownloads(paths.Install));
            var tail = saved.Count == 0 ? " Nothing was changed."
                                        : " " + string.Join(" ", saved) + " Nothing else was changed.";
            // After a full rollback the message ends with exactly one "Nothing ... changed."
            // sentence. For example, "X. Nothing was changed." with the external installer having
            // run loses that phrase and gets "... stays installed. Nothing else was changed."
            // added. With nothing to report, an existing phrase is left as it is.
            if (undo.Clean)
            {
                if (!Regex.IsMatch(msg0, @"\s*Nothing (else )?was (changed|installed)\."))
                    msg0 += tail;
                else if (saved.Count > 0)
                    msg0 = Regex.Replace(msg0, @"\s*Nothing (else )?was (changed|installed)\.", "") + tail;
                return new RunResult(code, msg0);
            }
            // After a partial rollback the phrase is stripped, since it would not be true, and the
            // count and names of the items not put back are listed with the rollback's advice, as
            // code 6.
            var msg = Regex.Replace(msg0, @"\s*Nothing (else )?was (changed|installed)\.", "");
            return new RunResult(6,
                msg + " Most of this run was undone, but " + undo.Failed.Count +
                " item(s) could not be put back yet: " + string.Join("; ", undo.Failed) +
                ". " + undo.Advice(journal.Header.BackupDir, journal.FilePath));
        }
    }

    // A file the person chose is used as it is; otherwise it is downloaded, and
    // when that fails the person may pick a copy they saved themselves. Either
    // way the file is checked before it is used.
    private string Obtain(Downloader dl, DownloadItem item, string? chosenFile, IUi? ui)
    {
        // A file the user chose is adopted after the checks in Adopt. A HashMismatchException from
        // Fetch is not caught here and passes on to Apply.
        if (chosenFile is not null) return dl.Adopt(item, chosenFile);
        try { return dl.Fetch(item, ui); }
        catch (DownloadFailedException ex)
        {
            // Without a UI, or when the user cancels the file dialog, the download error becomes
            // ApplyError code 4.
            var picked = ui?.ChooseFile("Choose " + item.FileName, item.Name);
            if (picked is null) throw new ApplyError(4, ex.Message, ex);
            return dl.Adopt(item, picked);
        }
    }

    // the file the external installer is about to be told to run is re-checked
    // the moment before it is started: a file seen earlier stands for nothing
    // while the process window is open
    private void StillThePinnedFile(Downloader dl, DownloadItem item, string exe)
    {
        // A mismatch deletes the file, ignoring a failed delete except GuardViolation, and throws
        // HashMismatchException, which Apply reports as code 5.
        if (dl.Matches(item, exe)) return;
        log.Write(item.Name + " installer at " + exe +
                  " no longer matches its pin at the moment of starting it; REFUSED");
        try { host.DeleteFile(exe); } catch (GuardViolation) { throw; } catch { }
        throw new HashMismatchException(item.Name);
    }

    // OpenXR-MotionCompensation's own installer: a proper Setup.exe, so no
    // silent switches. The user does the install pages; this waits for it.
    private void RunOxrmcInstaller(Downloader dl, string exe, IUi? ui)
    {
        // The status line repeats the steps the external installer will ask the user to take.
        if (ui is not null)
            ui.Status("Installing OpenXR-MotionCompensation: " + OxrmcInstallerSteps);

        // Each run gets its own time-stamped installer log in the Logs folder, which is created
        // through EnsureDir, so it is journaled.
        var installerLog = Path.Combine(paths.Logs, "oxrmc-install-" + host.Now.ToString("yyyyMMdd-HHmmss", Inv) + ".log");
        EnsureDir(paths.Logs);
        // Checked right before the launch, so the file that runs is the one that matches the pin.
        StillThePinnedFile(dl, OxrmcItem, exe);
        // These are Inno Setup switches: /SP- skips its opening prompt, /NORESTART stops it from
        // restarting Windows, and /LOG= writes its log to the given path.
        var code = host.RunShellAndWait(exe, "/SP- /NORESTART /LOG=\"" + installerLog + "\"");
        log.Write("OpenXR-MotionCompensation installer exit code " + code);
        // This code is treated as the permission prompt having been refused and reported apart
        // from the installer's own exit codes.
        if (code == -1223)
            throw new ApplyError(6, "Motion compensation is required, and Windows was not " +
                                    "given permission to install it.");
        // The known exit codes are put into words through InnoCodes; any other code is shown as a
        // number.
        if (code != 0)
            throw new ApplyError(6, "OpenXR-MotionCompensation was not installed: " +
                                    (InnoCodes.TryGetValue(code, out var r) ? r
                                        : "its installer stopped with code " + code) + ".");
        // This is set right after a successful exit and before the checks that follow, so a
        // failure below still reports the component as installed.
        oxrmcRan = true;
        // The facts are gathered again, and the checks repeat MakePlan's: registration, the
        // settings file and its global switch; each failure gives code 6.
        var f = Locator.Gather(host, paths);
        if (f.OxrmcNeedsInstall || f.OxrmcLayerEnabled is null)
            throw new ApplyError(6,
                "OpenXR-MotionCompensation's installer finished, but it is not registered " +
                "with OpenXR. Please reinstall it from its GitHub page.");
        if (!f.OxrmcGlobalIniExists)
            throw new ApplyError(6,
                "OpenXR-MotionCompensation's installer finished, but its own settings file (" +
                paths.OxrmcGlobalIni + ") is still missing, so it would not start. " +
                "Please reinstall it from its GitHub page.");
        if (f.OxrmcGlobalEnabled is not null && f.OxrmcGlobalEnabled != "1")
            throw new ApplyError(6,
                "OpenXR-MotionCompensation is installed, but switched off for every game in " +
                "its own settings file (" + paths.OxrmcGlobalIni + "). Set [startup] " +
                "enabled = 1 there, then run this again.");
        log.Write("OpenXR-MotionCompensation " + f.OxrmcVersion + " installed");
    }

    /// <summary>
    /// The invariant culture keeps the time stamps in names, logs and the record the same on every
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // the text shown when GameLink is not on its beta branch: GameLink's motion
    // plugin is added once it is (Repair), everything else now
    public static readonly string GameLinkBetaNote =
        "GameLink's motion plugin is built for its beta branch, so it is added once " +
        "GameLink is on it (everything else is installed now). In Steam, right-click " +
        "YawVR GameLink > Properties > Betas > choose 'beta', let it update, then " +
        "press Repair on this program's Play page.";

    // OpenXR-MotionCompensation's own installer stopped - its Inno Setup exit
    // code in plain words
    private static readonly Dictionary<int, string> InnoCodes = new()
    {
        [1] = "its installer could not start",
        [2] = "it was cancelled before it started",
        [3] = "its installer hit an error while preparing",
        [4] = "its installer hit an error while installing",
        [5] = "it was cancelled while installing",
        [6] = "its installer was stopped",
        [7] = "its installer says it cannot install on this PC right now",
        [8] = "its installer says Windows needs a restart first; restart, then run this again",
    };
}
