using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// The install record (state.json in the install folder): what this package put where, what was
/// there before, the licence accepted, and the pilot's choices. Uninstall works from it alone.
/// </summary>
internal sealed class State
{
    public string BundleVersion { get; set; } = "0.0.0";
    public string? InstalledAt { get; set; }
    public string? UpdatedAt { get; set; }
    public List<FileRecord> Files { get; set; } = new();
    public List<string> CreatedDirs { get; set; } = new();
    public List<string> Backups { get; set; } = new();
    public List<string> Shortcuts { get; set; } = new();
    /// <summary>A shortcut that was there before this package's, and its backup copy.</summary>
    public Dictionary<string, string> ShortcutOriginals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool GameLinkProfileExistedBefore { get; set; }
    public bool OxrmcInstalledByUs { get; set; }
    /// <summary>The form of the game's motion-compensation file in place: "gamelink" or "own".</summary>
    public string? OxrmcForm { get; set; }
    /// <summary>The motion program the next Play uses (MotionChoice.Id).</summary>
    public string? MotionProgram { get; set; }
    /// <summary>The pilot's own ports; null for the standard ones.</summary>
    public MotionPorts? Ports { get; set; }
    public LicenseRecord? License { get; set; }
    public bool UninstallIncomplete { get; set; }

    internal sealed class FileRecord
    {
        public string Payload { get; set; } = null!;
        public string Target { get; set; } = null!;
        public string? Sha256 { get; set; }
        public bool Tunable { get; set; }
        public bool ExistedBefore { get; set; }
        public string? OriginalBackup { get; set; }
        public string? OriginalSha256 { get; set; }
        public int? OriginalAttributes { get; set; }
    }

    internal sealed class LicenseRecord
    {
        public string? Version { get; set; }
        public string? EffectiveDate { get; set; }
        public string? Sha256 { get; set; }
        public string? AcceptedAtUtc { get; set; }
        public string? ExeVersion { get; set; }
    }

    [JsonIgnore]
    public Version Version => System.Version.TryParse(BundleVersion, out var v) ? v : new Version(0, 0, 0);

    [JsonIgnore]
    public string? FormInPlace => OxrmcForm is "gamelink" or "own" ? OxrmcForm : null;

    public static string FormFor(Motion m) => m == Motion.GameLink ? "gamelink" : "own";

    public static string FormRel(string? form) => form == "gamelink" ? Bundle.OxrmcGameIniRel : Bundle.OxrmcOwnTrackerRel;

    public static bool IsGameLink(FileRecord r) => r.Payload.StartsWith("gamelink/", StringComparison.Ordinal);
    public static bool IsBridge(FileRecord r) => r.Payload.StartsWith("bridge/", StringComparison.Ordinal);

    public FileRecord? FileFor(string rel) => Files.FirstOrDefault(f => f.Payload == rel);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public byte[] ToBytes() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Json));

    public State Clone() => JsonSerializer.Deserialize<State>(ToBytes(), Json)!;

    /// <summary>The record, or null when there is none; a record that cannot be read throws StateDamagedException.</summary>
    public static State? Load(IHost host, Paths paths)
    {
        if (!host.FileExists(paths.StateFile)) return null;
        try { return JsonSerializer.Deserialize<State>(host.ReadAllBytes(paths.StateFile), Json) ?? throw new JsonException("it is empty"); }
        catch (JsonException e) { throw new StateDamagedException(paths.StateFile, e.Message.TrimEnd('.')); }
    }

    public void Save(IHost host, Paths paths) => host.WriteAllBytesDurable(paths.StateFile, ToBytes());
}
