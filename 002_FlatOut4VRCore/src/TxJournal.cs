using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

internal sealed class JournalHeader
{
    public string? Job { get; set; }
    public string? StartedAt { get; set; }
    public string BackupDir { get; set; } = null!;
    public string? CreatedTop { get; set; }
}

internal sealed class UndoStep
{
    public string Kind { get; set; } = null!;
    public string Target { get; set; } = null!;
    public string? From { get; set; }
    public string? Sha256 { get; set; }
    public int? Attributes { get; set; }
}

internal sealed class TxJournal
{
    public JournalHeader Header { get; private set; } = null!;
    public List<UndoStep> Steps { get; } = new();
    public string FilePath { get; private set; } = null!;
    public static TxJournal Begin(IHost host, Paths paths, Log log, JournalHeader header) => throw new NotImplementedException();
    public static bool Exists(IHost host, Paths paths) => throw new NotImplementedException();
    public static TxJournal Load(IHost host, Paths paths, Log log) => throw new NotImplementedException();
    public void Add(UndoStep step) => throw new NotImplementedException();
    public void Commit() => throw new NotImplementedException();
    public RollbackOutcome Rollback(Paths paths) => throw new NotImplementedException();

    internal sealed class RollbackOutcome
    {
        public bool Clean => Failed.Count == 0;
        public List<string> Failed { get; } = new();
        public string Advice(string backupDir, string journalPath) => throw new NotImplementedException();
    }
}

internal static class Undo
{
    public static int? MarksToKeep(IHost host, string path) => throw new NotImplementedException();
    public static void CleanEmpty(IHost host, string dir) => throw new NotImplementedException();
}
