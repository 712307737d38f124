namespace FlatOut4VR.Core;

/// <summary>
/// What the command line asked for, and everything a test needs to run the program against a
/// sandbox and feed the downloads from a folder. No flag is needed to set things up or play.
/// </summary>
internal sealed class Options
{
    public string? Root;          // sandbox root: use it instead of the real PC
    public string? NetDir;        // where downloads are read from instead
    public string? LogFile;       // also write the install log here
    public string? PayloadDir;    // use these payload files instead of the ones built in (sandbox only)
    public string? OxrmcInstaller;// the OpenXR-MotionCompensation installer to run instead of the downloaded one
    public string Motion = "auto";// --motion: gamelink, simhub, srs or auto (what the next play uses)
    public string? Select;        // --select: gamelink, simhub or srs (choose the motion program, headless)
    public string? Ports;         // --ports: the motion port numbers for the next Play, or standard
    public string? SnapshotDir;   // --snapshot <dir>
    public bool SnapshotScreens;  // --snapshot-screens
    public bool DryRun;           // show the plan (read only) and stop
    public bool Yes;              // run without asking an ordinary question
    public bool Install, Play, Repair, Uninstall, Recover, ResetTuned;

    /// <summary>
    /// A run with no window: --dry-run, or --yes inside a sandbox.
    /// </summary>
    public bool Headless => Root is not null && (Yes || DryRun) || DryRun;

    /// <summary>Parses the program's own switches. On trouble, <paramref name="error"/> says what.</summary>
    public static Options? Parse(string[] args, out string? error)
    {
        error = null;
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Next moves i past the value so the loop skips it; a missing value throws, and the
            // catch below turns that into the error.
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(a + " needs a value");
            try
            {
                // Switches match in any case. The values of --motion and --select are lowered;
                // other values stay as typed.
                switch (a.ToLowerInvariant())
                {
                    case "--install": o.Install = true; break;
                    case "--play": o.Play = true; break;
                    case "--repair": o.Repair = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--recover": o.Recover = true; break;
                    case "--reset-tuned": o.ResetTuned = true; break;
                    case "--dry-run": o.DryRun = true; break;
                    case "--yes": o.Yes = true; break;
                    case "--root": o.Root = Next(); break;
                    case "--net-dir": o.NetDir = Next(); break;
                    case "--log": o.LogFile = Next(); break;
                    case "--payload-dir": o.PayloadDir = Next(); break;
                    case "--oxrmc-installer": o.OxrmcInstaller = Next(); break;
                    case "--motion": o.Motion = Next().ToLowerInvariant(); break;
                    case "--select": o.Select = Next().ToLowerInvariant(); break;
                    case "--ports": o.Ports = Next(); break;
                    case "--snapshot": o.SnapshotDir = Next(); break;
                    case "--snapshot-screens": o.SnapshotScreens = true; break;
                    default: error = "Unknown option: " + a; return null;
                }
            }
            catch (ArgumentException ex) { error = ex.Message; return null; }
        }
        // No more than one job switch is allowed. With none, Decide picks the job from the install
        // record.
        if ((o.Install ? 1 : 0) + (o.Play ? 1 : 0) + (o.Repair ? 1 : 0) + (o.Uninstall ? 1 : 0)
            + (o.Recover ? 1 : 0) + (o.Select is not null ? 1 : 0) + (o.Ports is not null ? 1 : 0) > 1)
        {
            error = "Choose one of --install, --play, --repair, --uninstall, --recover, --select, --ports."; return null;
        }
        // Without --root the real PC is used, so test switches are refused there.
        if (o.Root is null && (o.Yes || o.NetDir is not null || o.PayloadDir is not null || o.SnapshotDir is not null || o.SnapshotScreens || o.Ports is not null))
        {
            error = "--yes, --net-dir, --payload-dir, --snapshot and --ports are test switches and need --root."; return null;
        }
        if (o.SnapshotScreens && o.SnapshotDir is null) { error = "--snapshot-screens needs --snapshot <folder>."; return null; }
        // "auto" is the only accepted word that names no program.
        if (o.Motion != "auto" && (MotionChoice.Parse(o.Motion) ?? Core.Motion.None) == Core.Motion.None)
        { error = "--motion must be auto, gamelink, simhub or srs."; return null; }
        if (o.Select is not null && (MotionChoice.Parse(o.Select) ?? Core.Motion.None) == Core.Motion.None)
        { error = "--select must be gamelink, simhub or srs."; return null; }
        return o;
    }
}
