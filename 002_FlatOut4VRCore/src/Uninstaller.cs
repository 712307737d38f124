using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// Takes the package off the PC, working from the install record alone: what it added goes, what
/// was there before comes back. The program's own copy and its folder go once this process ends.
/// </summary>
internal sealed class Uninstaller(IHost host, Paths paths, Log log, Payload payload)
{
    /// <summary>What is left for the host to delete after this process ends; set only when all else went.</summary>
    public string? DeleteAtExit, DeleteAtExitFolder, DeleteAtExitParent;

    public List<string> Blockers(Facts f, State st)
    {
        var b = new List<string>();
        if (f.GameRunning) b.Add(Installer.CloseGame);
        // GameLink matters only when something of ours lies in its folders.
        if (f.GameLinkRunning && (st.Files.Any(r => State.IsGameLink(r) || Under(r.Target, f.GameLinkDir) || Under(r.Target, f.GamePluginsDir)) ||
                                  ProfileGoes(st)))
            b.Add(Installer.CloseGameLink);
        return b;
    }

    public List<string> Describe(State st)
    {
        var lines = new List<string>();
        foreach (var r in st.Files)
        {
            if (LeaveAsItIs(r)) lines.Add($"Leave {r.Target} where it is (it was there before, exactly as it is now).");
            else if (r.ExistedBefore) lines.Add($"Put back the {Path.GetFileName(r.Target)} that was there before ({r.Target}).");
            else lines.Add($"Remove {r.Target}.");
        }
        foreach (var k in KeptForms())
            lines.Add($"Remove your kept form of this game's motion-compensation file ({k}).");
        foreach (var lnk in st.Shortcuts)
            lines.Add(st.ShortcutOriginals.ContainsKey(lnk)
                ? $"Put back the shortcut {lnk} that was there before."
                : $"Remove the shortcut {lnk}.");
        if (ProfileGoes(st)) lines.Add($"Remove GameLink's profile for this game ({paths.GameLinkProfile}).");
        if (st.CreatedDirs.Count > 0) lines.Add("Remove the folders this package created, when they are empty.");
        lines.Add($"Remove this program and its folder {paths.Install} (with its backups and logs) once it closes.");
        lines.Add(OxrmcStays(st));
        return lines;
    }

    public RunResult Run(State st, Facts f, IUi? ui)
    {
        // Marked first, so an uninstall that stops midway is taken up again by the next run.
        st.UninstallIncomplete = true;
        try { st.Save(host, paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new RunResult(6, $"The install record ({paths.StateFile}) could not be written ({e.Message.TrimEnd('.')}). " +
                "Nothing was removed. Close any program that has it open, then run this again.");
        }
        log.Write($"uninstalling v{st.BundleVersion} with v{payload.Version.ToString(3)}");
        ui?.Status("Removing " + Bundle.Title + "...");
        if (st.Files.Any(State.IsBridge)) MotionLink.EndIdleOurs(host, paths, log);

        var failed = new List<string>();
        void Try(string item, Func<string?> act)
        {
            try { if (act() is { } why) failed.Add($"{item} ({why})"); }
            catch (Exception e) when (e is not GuardViolation) { failed.Add($"{item} ({e.Message.TrimEnd('.')})"); }
        }

        foreach (var r in st.Files)
        {
            if (LeaveAsItIs(r)) { log.Write("left where it was before: " + r.Target); continue; }
            if (r.ExistedBefore)
                Try(r.Target, () => r.OriginalBackup is null ? "no saved copy of it is on record"
                    : Undo.PutBack(host, r.Target, r.OriginalBackup, r.OriginalSha256, r.OriginalAttributes));
            else
                Try(r.Target, () => Remove(r.Target));
        }
        foreach (var k in KeptForms()) Try(k, () => Remove(k));
        foreach (var lnk in st.Shortcuts)
            // A shortcut's original has no hash on record: its saved bytes come back as they are.
            Try(lnk, () => st.ShortcutOriginals.TryGetValue(lnk, out var b)
                ? Undo.PutBack(host, lnk, b, null, null)
                : Remove(lnk));
        if (ProfileGoes(st)) Try(paths.GameLinkProfile, () => Remove(paths.GameLinkProfile));
        // Deepest first; the install folder and the folders above it go at exit.
        foreach (var d in st.CreatedDirs.OrderByDescending(d => d.Length))
            if (!IsInstallOrAbove(d))
                Try(d, () =>
                {
                    if (host.DirExists(d) && !host.ListFiles(d, "*", false).Any() && !host.ListDirs(d).Any()) host.DeleteDir(d);
                    return null;
                });

        // The record goes last, and only when everything else went.
        if (failed.Count == 0) Try(paths.StateFile, () => Remove(paths.StateFile));
        if (failed.Count > 0)
        {
            log.Write($"uninstall left {failed.Count} item(s): " + string.Join("; ", failed));
            return new RunResult(6,
                $"{Bundle.Title} was not fully removed: {failed.Count} item(s) could not be removed or put back yet: " +
                string.Join("; ", failed) + $". Your saved copies are in {paths.Backups}. Close the game, GameLink and any " +
                $"program that may have these files open, then run {Path.GetFileName(paths.InstalledExe)} in {paths.Install} " +
                "again: it finishes the uninstall.");
        }
        DeleteAtExit = paths.InstalledExe;
        DeleteAtExitFolder = paths.Install;
        // Its parent goes only when this package made it, and then only when empty.
        var parent = Path.GetDirectoryName(paths.Install);
        DeleteAtExitParent = parent is not null && st.CreatedDirs.Contains(parent, StringComparer.OrdinalIgnoreCase) ? parent : null;
        log.Write("uninstalled; left for after exit: " + paths.Install);
        return new RunResult(0, $"{Bundle.Title} was removed, and everything it changed was put back as it was. " +
            $"Its folder ({paths.Install}) goes when this program closes. " + OxrmcStays(st));
    }

    // A file that was there before, byte for byte the package's own, and still is.
    private bool LeaveAsItIs(State.FileRecord r) =>
        r.ExistedBefore && r.Sha256 is not null && r.OriginalSha256 == r.Sha256 && Hash.Sha256File(host, r.Target) == r.Sha256;

    private bool ProfileGoes(State st) => !st.GameLinkProfileExistedBefore && host.FileExists(paths.GameLinkProfile);

    private IEnumerable<string> KeptForms() =>
        new[] { "gamelink", "own" }.Select(fm => Player.KeptForm(paths, fm)).Where(host.FileExists).ToList();

    private string? Remove(string file)
    {
        if (host.FileExists(file)) { host.MakeWritable(file); host.DeleteFile(file); log.Write("removed " + file); }
        return null;
    }

    private static string OxrmcStays(State st) => st.OxrmcInstalledByUs
        ? "OpenXR-MotionCompensation stays installed: this package installed it, and other VR games may use it. " +
          "To remove it, open Windows Settings > Apps and uninstall OpenXR-MotionCompensation there."
        : "OpenXR-MotionCompensation stays installed.";

    private bool IsInstallOrAbove(string dir)
    {
        char sep = Path.DirectorySeparatorChar;
        var d = Path.GetFullPath(dir).TrimEnd(sep);
        var inst = Path.GetFullPath(paths.Install).TrimEnd(sep);
        return inst.Equals(d, StringComparison.OrdinalIgnoreCase) || inst.StartsWith(d + sep, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Under(string? path, string? root)
    {
        try { return Paths.Under(path, root); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
    }
}
