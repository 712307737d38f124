/*
 * Fakes an update stopped partway by writing its TxJournal by hand, in the order Apply writes it,
 * then runs --recover and checks the result. The cases are a full undo back to the exact earlier
 * tree, a lost backup copy (code 6), a file held open (code 2) and a damaged journal (code 6). The
 * journal file outliving a failed recover shows that nothing was dropped.
 */
using FlatOut4VR.Core;
using FlatOut4VR.Host;

namespace FlatOut4VR.Tests;

/// <summary>--recover on a run stopped midway: the journal written by TxJournal as Apply writes it.</summary>
public sealed class UndoTests
{
    /// <summary>
    /// Relative to the sample PC's root and resolved with PathOf.
    /// </summary>
    private const string Settings = "Users/pilot/AppData/Roaming/YawVR_GameLink/settings.dat";

    // An update stopped after it replaced a read-only file and added one in a folder it made.
    private static string StopMidway(Pc pc, bool loseBackup)
    {
        var host = new SandboxHost(pc.Root, null);
        var paths = Paths.From(host);
        var target = pc.PathOf(Settings);
        var run = Path.Combine(paths.Backups, "run");
        host.CreateDir(paths.Install);
        // The header names the job and its backup folder. CreatedTop is the parent of the install
        // folder.
        var j = TxJournal.Begin(host, paths, new Log(host, null),
            new JournalHeader { Job = "Update", BackupDir = run, CreatedTop = Path.GetDirectoryName(paths.Install) });
        // Each undo step is added before its change is made, so a stop between the two leaves only
        // a step that has little or nothing to undo.
        foreach (var d in new[] { paths.Backups, run }) { j.Add(new UndoStep { Kind = "remove-empty-dir", Target = d }); host.CreateDir(d); }
        var orig = File.ReadAllBytes(target);
        var copy = Path.Combine(run, "settings.dat");
        File.WriteAllBytes(copy, orig);
        // The step keeps the copy's SHA-256 and the file's marks, so --recover can check the copy
        // before using it and give back the read-only mark.
        j.Add(new UndoStep { Kind = "restore-file", Target = target, From = copy, Sha256 = Pc.Sha(orig), Attributes = Undo.MarksToKeep(host, target) });
        // The target was made read-only, so it must be made writable before it can be overwritten.
        host.MakeWritable(target);
        File.WriteAllText(target, "changed by the run");
        j.Add(new UndoStep { Kind = "remove-empty-dir", Target = paths.OxrmcDir });
        host.CreateDir(paths.OxrmcDir);
        j.Add(new UndoStep { Kind = "delete-file", Target = paths.OxrmcGameIni });
        // Only a staged temp file is written; the game ini named in the delete-file step never
        // appears.
        File.WriteAllText(paths.OxrmcGameIni + ".evrovo-tmp", "staged");
        // With the saved copy gone, the restore-file step can no longer be carried out.
        if (loseBackup) File.Delete(copy);
        return target;
    }

    [Fact]
    public void RecoverPutsAStoppedRunBackByteForByteWithItsMarks()
    {
        using var pc = Pc.Sample();
        // The read-only mark is set before the snapshot, so it is part of what must come back.
        File.SetAttributes(pc.PathOf(Settings), FileAttributes.ReadOnly);
        var before = pc.Tree();
        var target = StopMidway(pc, loseBackup: false);

        var r = pc.Run("--recover");

        Assert.True(r.Code == 0, r.Out);
        Assert.Contains("An earlier update was stopped before it finished", r.Out);
        // An equal tree means the backup folders, the OXRMC folder and the staged temp file are
        // all gone, and settings.dat holds its old bytes.
        Assert.Equal(before, pc.Tree());
        Assert.True(File.GetAttributes(target).HasFlag(FileAttributes.ReadOnly));
    }

    [Fact]
    public void AStepThatCannotGoBackGives6WithTheItemAndTheAdvice()
    {
        using var pc = Pc.Sample();
        var target = StopMidway(pc, loseBackup: true);

        var r = pc.Run("--recover");

        Assert.True(r.Code == 6, r.Out);
        Assert.Contains(target + " (its saved copy", r.Out);
        Assert.Contains("run this program again", r.Out);
        Assert.True(File.Exists(pc.PathOf("Users/pilot/AppData/Local/EVROVO/FlatOut4VR/journal.json")));
    }

    [Fact]
    public void AFileInUseGives2AndKeepsTheJournal()
    {
        using var pc = Pc.Sample();
        var target = StopMidway(pc, loseBackup: false);

        (int Code, string Out) r;
        // An exclusive open with FileShare.None keeps the file in use for the whole of the recover
        // run.
        using (File.Open(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            r = pc.Run("--recover");

        Assert.True(r.Code == 2, r.Out);
        Assert.Contains("is in use or could not be read", r.Out);
        Assert.True(File.Exists(pc.PathOf("Users/pilot/AppData/Local/EVROVO/FlatOut4VR/journal.json")));
    }

    [Fact]
    public void AnUnreadableJournalGives6AndChangesNothing()
    {
        using var pc = Pc.Sample();
        StopMidway(pc, loseBackup: false);
        // Truncated JSON that cannot be parsed as a journal.
        File.WriteAllText(pc.PathOf("Users/pilot/AppData/Local/EVROVO/FlatOut4VR/journal.json"), "{\"Header\": {\"Job\"");
        var before = pc.Tree();

        var r = pc.Run("--recover");

        Assert.True(r.Code == 6, r.Out);
        Assert.Contains("cannot be read", r.Out);
        // Only the run's log is new.
        Assert.Equal(before, pc.Tree().Where(kv => !kv.Key.Contains(Path.Combine("FlatOut4VR", "logs"))).ToDictionary(kv => kv.Key, kv => kv.Value));
    }
}
