namespace FlatOut4VR.Core;

/// <summary>What happens to one payload file.</summary>
internal enum FileAction { Same, Create, Replace, KeepTuned }

/// <summary>One payload file, where it goes and what happens to it.</summary>
internal sealed class FileStep
{
    public PayloadFile File = null!;
    /// <summary>The bytes that land: the file itself, or the form of it the motion program needs.</summary>
    public PayloadFile Content = null!;
    public string Target = null!;
    public string? CurrentSha;
    public bool Tunable;
    public FileAction Action;
}

/// <summary>One row of the checks: what was looked at, OK / Note / Needed / Action needed, and the detail.</summary>
internal sealed class CheckRow(string label, string status, string? detail)
{
    public string Label { get; } = label;
    public string Status { get; } = status;
    public string? Detail { get; } = detail;
}

/// <summary>What an install, update or repair is going to do (Installer.MakePlan), before it does it.</summary>
internal sealed class Plan
{
    public Mode Mode;
    public Version? From, To;
    public List<CheckRow> Checks = new();
    public List<string> Notes = new();
    public List<FileStep> Files = new();
    public List<string> MovedTargets = new();
    public List<string> KeptFormsOut = new();
    public Motion Motion;
    public Motion? MotionBefore;
    public bool GameLinkFound, SimHubFound, SrsFound, GameLinkPieces;
    public string OxrmcForm = null!;
    public bool NeedOxrmc, OxrmcReinstallForIni, OxrmcCached, NeedShortcuts, NeedSelfCopy, NeedState;
    public bool LicenseRequired;
    public State.LicenseRecord? LicenseAccepted;

    /// <summary>The steps that write a file.</summary>
    public IEnumerable<FileStep> Writes => Files.Where(s => s.Action is FileAction.Create or FileAction.Replace);
    public bool TouchesGameLink => Writes.Any(s => s.File.Rel.StartsWith("gamelink/", StringComparison.Ordinal));
    public bool TouchesBridge => Writes.Any(s => s.File.Rel.StartsWith("bridge/", StringComparison.Ordinal));
    public IEnumerable<string> Blockers => Checks.Where(c => c.Status == "Action needed").Select(c => c.Detail ?? c.Label);
    public bool Blocked => Blockers.Any();
    public bool NothingToDo => !Writes.Any() && !NeedOxrmc && !NeedSelfCopy && !NeedShortcuts && !NeedState
                               && KeptFormsOut.Count == 0 && MovedTargets.Count == 0;
}
