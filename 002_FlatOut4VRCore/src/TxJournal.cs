using System.Text.Json;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>What the journal says about the run it belongs to.</summary>
internal sealed class JournalHeader
{
    public string? Job { get; set; }
    public string? StartedAt { get; set; }
    public string BackupDir { get; set; } = null!;
    /// <summary>The highest folder the run created before the journal could begin; null when none.</summary>
    public string? CreatedTop { get; set; }
}

/// <summary>How to take one step back: "restore-file", "delete-file" or "remove-empty-dir".</summary>
internal sealed class UndoStep
{
    public string Kind { get; set; } = null!;
    public string Target { get; set; } = null!;
    public string? From { get; set; }
    public string? Sha256 { get; set; }
    public int? Attributes { get; set; }
}

/// <summary>
/// The undo journal (journal.json in the install folder): written before the first step and
/// after each new step, gone at the commit. Its presence alone marks a run that did not finish.
/// </summary>
internal sealed class TxJournal
{
    public JournalHeader Header { get; private set; } = null!;
    public List<UndoStep> Steps { get; } = new();
    public string FilePath { get; private set; } = null!;

    private IHost host = null!;
    private Log log = null!;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly string[] Kinds = { "restore-file", "delete-file", "remove-empty-dir" };

    private static string PathIn(Paths paths) => Path.Combine(paths.Install, "journal.json");

    public static TxJournal Begin(IHost host, Paths paths, Log log, JournalHeader header)
    {
        var j = new TxJournal { host = host, log = log, Header = header, FilePath = PathIn(paths) };
        j.Save();
        log.Write($"journal begun for {header.Job}: {j.FilePath}");
        return j;
    }

    public static bool Exists(IHost host, Paths paths) => host.FileExists(PathIn(paths));

    /// <summary>The journal of an unfinished run; InvalidDataException when it cannot be read or used.</summary>
    public static TxJournal Load(IHost host, Paths paths, Log log)
    {
        var file = PathIn(paths);
        Stored? s;
        try { s = JsonSerializer.Deserialize<Stored>(host.ReadAllBytes(file), Json); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { throw Unreadable(file, e.Message.TrimEnd('.')); }
        if (s?.Header?.BackupDir is null) throw Unreadable(file, "its header is missing");
        // Every step is checked before any is taken back, so a damaged list changes nothing.
        foreach (var st in s.Steps ?? new())
            if (st is null || string.IsNullOrEmpty(st.Target) || Array.IndexOf(Kinds, st.Kind) < 0 ||
                (st.Kind == "restore-file" && string.IsNullOrEmpty(st.From)))
                throw Unreadable(file, "it holds a step this program does not know");
        var j = new TxJournal { host = host, log = log, Header = s.Header, FilePath = file };
        j.Steps.AddRange(s.Steps ?? new());
        return j;
    }

    private static InvalidDataException Unreadable(string file, string why) =>
        new($"The list of what an unfinished install, repair or update changed ({file}) cannot be read ({why}), " +
            "so nothing was put back and nothing was changed.");

    /// <summary>Written down, and on the disk, before the step is taken.</summary>
    public void Add(UndoStep step)
    {
        Steps.Add(step);
        Save();
    }

    public void Commit()
    {
        host.DeleteFile(FilePath);
        log.Write("journal committed");
    }

    // The whole journal goes to a file beside it, then takes its place, so a stop mid-write
    // leaves the last whole journal.
    private void Save()
    {
        var tmp = FilePath + ".tmp";
        host.WriteAllBytesDurable(tmp, JsonSerializer.SerializeToUtf8Bytes(new Stored { Header = Header, Steps = Steps }, Json));
        host.MoveFile(tmp, FilePath);
    }

    private sealed class Stored
    {
        public JournalHeader? Header { get; set; }
        public List<UndoStep>? Steps { get; set; }
    }

    /// <summary>
    /// Takes the steps back, newest first. Each step can be taken again, so a journal that stays
    /// after a partial undo is simply undone again by the next run.
    /// </summary>
    public RollbackOutcome Rollback(Paths paths)
    {
        var outcome = new RollbackOutcome();
        for (var i = Steps.Count - 1; i >= 0; i--)
        {
            var s = Steps[i];
            try
            {
                switch (s.Kind)
                {
                    case "restore-file":
                        if (Undo.PutBack(host, s.Target, s.From!, s.Sha256, s.Attributes) is { } why)
                            outcome.Failed.Add($"{s.Target} ({why})");
                        Undo.DropStaging(host, s.Target);
                        break;
                    case "delete-file":
                        if (host.FileExists(s.Target)) { host.MakeWritable(s.Target); host.DeleteFile(s.Target); }
                        Undo.DropStaging(host, s.Target);
                        break;
                    case "remove-empty-dir":
                        if (host.DirExists(s.Target) && !host.ListFiles(s.Target, "*", false).Any() && !host.ListDirs(s.Target).Any())
                            host.DeleteDir(s.Target);
                        break;
                }
            }
            catch (Exception e) when (e is not GuardViolation)
            {
                outcome.Failed.Add($"{s.Target} ({e.Message.TrimEnd('.')})");
            }
        }
        if (!outcome.Clean)
        {
            log.Write($"undo left {outcome.Failed.Count} item(s): " + string.Join("; ", outcome.Failed));
            return outcome;
        }
        // Everything is back, so this run's copies are no longer needed; the journal goes with them.
        // A journal that will not go stays for the next run, which finds nothing left to undo.
        try { host.DeleteFile(FilePath); }
        catch (Exception e) when (e is not GuardViolation) { outcome.Failed.Add($"{FilePath} ({e.Message.TrimEnd('.')})"); return outcome; }
        try
        {
            DropBackups(paths);
            // The folders this run made for its copies are empty now.
            for (var i = Steps.Count - 1; i >= 0; i--)
                if (Steps[i].Kind == "remove-empty-dir") Undo.CleanEmpty(host, Steps[i].Target);
            if (Header.CreatedTop is not null) Undo.CleanEmpty(host, Header.CreatedTop);
        }
        catch (Exception e) when (e is not GuardViolation) { log.Write("some empty folders stay: " + e.Message); }
        log.Write($"undo complete: {Steps.Count} step(s) taken back");
        return outcome;
    }

    // Only a backup folder inside the install folder's backups is ever emptied.
    private void DropBackups(Paths paths)
    {
        var dir = Header.BackupDir;
        if (!host.DirExists(dir) || !Paths.Under(dir, paths.Backups)) return;
        foreach (var f in host.ListFiles(dir, "*", true).ToList()) { host.MakeWritable(f); host.DeleteFile(f); }
        Undo.CleanEmpty(host, dir);
    }

    internal sealed class RollbackOutcome
    {
        public bool Clean => Failed.Count == 0;
        public List<string> Failed { get; } = new();
        public string Advice(string backupDir, string journalPath) =>
            $"The saved copies of your files are in {backupDir}. Close the game, GameLink and any program " +
            "that may have these files open, then run this program again: it tries again to put them back " +
            $"(the list of what is left to undo stays in {journalPath}).";
    }
}

internal static class Undo
{
    private const FileAttributes Marks = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;

    /// <summary>The read-only, hidden and system marks of a file, as a number; null when none is set.</summary>
    public static int? MarksToKeep(IHost host, string path)
    {
        var m = host.GetAttributes(path) & Marks;
        return m == 0 ? null : (int)m;
    }

    /// <summary>Removes the empty folders from dir down: the deepest first, then dir itself when empty.</summary>
    public static void CleanEmpty(IHost host, string dir)
    {
        if (!host.DirExists(dir)) return;
        foreach (var d in host.ListDirs(dir).ToList()) CleanEmpty(host, d);
        if (!host.ListFiles(dir, "*", false).Any() && !host.ListDirs(dir).Any())
            host.DeleteDir(dir);
    }

    /// <summary>
    /// Puts a saved copy back over target (through a file beside it), checks what landed and gives
    /// its marks back. Returns why it could not, or null when the file is back. A target already
    /// holding the copy's bytes only gets its marks.
    /// </summary>
    internal static string? PutBack(IHost host, string target, string from, string? sha, int? marks)
    {
        if (sha is null || Hash.Sha256File(host, target) != sha)
        {
            if (!host.FileExists(from)) return $"its saved copy {from} is missing";
            var bytes = host.ReadAllBytes(from);
            if (sha is not null && Hash.Sha256(bytes) != sha) return $"its saved copy {from} is damaged";
            try
            {
                host.WriteAllBytesDurable(target + ".evrovo-tmp", bytes);
                if (host.FileExists(target)) host.MakeWritable(target);
                host.MoveFile(target + ".evrovo-tmp", target);
            }
            finally { DropStaging(host, target); }
            if (sha is not null && Hash.Sha256File(host, target) != sha) return "it did not read back as its saved copy";
        }
        if (marks is { } m) host.SetAttributes(target, (FileAttributes)m);
        return null;
    }

    // The staging copy a stopped write may have left beside its target.
    internal static void DropStaging(IHost host, string target)
    {
        var tmp = target + ".evrovo-tmp";
        if (host.FileExists(tmp)) { host.MakeWritable(tmp); host.DeleteFile(tmp); }
    }
}
