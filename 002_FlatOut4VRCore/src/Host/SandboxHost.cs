using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FlatOut4VR.Host;

/// <summary>
/// A folder that stands for a PC (--root). Files live under the root in the Windows layout;
/// what is not a file (environment, registry, processes, pins, mappings, elevation) lives in
/// root/pc.json, read afresh on each question so a person or a test can edit it mid-run.
/// Nothing is written outside the root.
/// </summary>
internal sealed partial class SandboxHost : IHost
{
    private readonly string root;
    private readonly string? netDir;
    private readonly string pcFile;
    private readonly object pcLock = new();

    public SandboxHost(string root, string? netDir)
    {
        this.root = Path.GetFullPath(root).TrimEnd('/');
        this.netDir = netDir is null ? null : Path.GetFullPath(netDir).TrimEnd('/');
        pcFile = Path.Combine(this.root, "pc.json");
        if (!File.Exists(pcFile))
            throw new InvalidOperationException($"{this.root} is not a sandbox PC: it has no pc.json (copy one with stubs/pc/copy.sh).");
    }

    public string? Root => root;
    public bool IsSandbox => true;
    public DateTime Now => DateTime.Now;
    public void Sleep(int ms) => Thread.Sleep(ms);

    // The environment: the PC's folders, then pc.json's entries over them.
    public string? Env(string name) => EnvOf(ReadPc()).TryGetValue(name, out var v) ? v : null;

    public string DesktopDir() => Path.Combine(Env("USERPROFILE") ?? UserDir, "Desktop");
    public string StartMenuProgramsDir() =>
        Path.Combine(Env("APPDATA") ?? Path.Combine(UserDir, "AppData", "Roaming"), "Microsoft", "Windows", "Start Menu", "Programs");
    public bool SelfElevated() => ReadPc()["elevated"]?.GetValue<bool>() ?? false;
    public bool ShellElevated() => ReadPc()["shellElevated"]?.GetValue<bool>() ?? false;
    public string SelfExePath => typeof(SandboxHost).Assembly.Location;
    public byte[] SelfExeBytes() => File.ReadAllBytes(SelfExePath);
    public string? TestPin(string key) => ReadPc()["pins"]?[key] is JsonValue v ? Text(v) : null;

    // Files: reads go anywhere, changes only inside the root.
    public bool FileExists(string path) => File.Exists(Full(path));
    public bool DirExists(string path) => Directory.Exists(Full(path));
    public Stream OpenRead(string path) => File.OpenRead(Full(path));
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(Full(path));

    public void WriteAllBytesDurable(string path, byte[] data)
    {
        var full = Guard(path, "write");
        WritableOnWindows(full);
        using var fs = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None);
        fs.Write(data, 0, data.Length);
        fs.Flush(true);
    }

    public void MoveFile(string from, string to)
    {
        var src = Guard(from, "move");
        var dst = Guard(to, "move");
        WritableOnWindows(dst);
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(src, dst);
    }

    public void DeleteFile(string path)
    {
        var full = Guard(path, "delete");
        WritableOnWindows(full);
        File.Delete(full);
    }

    public void CreateDir(string path) => Directory.CreateDirectory(Guard(path, "create a folder"));
    public void DeleteDir(string path) => Directory.Delete(Guard(path, "delete a folder"));
    public IEnumerable<string> ListFiles(string dir, string pattern, bool recursive) =>
        Directory.EnumerateFiles(Full(dir), pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    public IEnumerable<string> ListDirs(string dir) => Directory.EnumerateDirectories(Full(dir));
    // Mono maps ReadOnly to the file's write permission bits.
    public FileAttributes GetAttributes(string path) => File.GetAttributes(Full(path));
    public void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(Guard(path, "change attributes"), attributes);
    public void MakeWritable(string path)
    {
        var full = Guard(path, "change attributes");
        File.SetAttributes(full, File.GetAttributes(full) & ~FileAttributes.ReadOnly);
    }

    // The registry: pc.json "registry", keys "HKLM\..." matched ignoring case.
    public object? RegistryValue(string hive, string key, string name)
    {
        var pc = ReadPc();
        if (RegistryKey(pc, hive, key) is not { } k) return null;
        var env = EnvOf(pc);
        foreach (var kv in k)
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Expand(kv.Key, env), name, StringComparison.OrdinalIgnoreCase))
                return kv.Value is JsonValue v ? RegistryData(v, env) : null;
        return null;
    }

    // Names are expanded too, so a value named by a path (OpenXR's implicit layers) moves with the PC.
    public string[] RegistryValueNames(string hive, string key)
    {
        var pc = ReadPc();
        if (RegistryKey(pc, hive, key) is not { } k) return [];
        var env = EnvOf(pc);
        return k.Select(kv => Expand(kv.Key, env)).ToArray();
    }

    public byte[]? ReadMapping(string name, int size)
    {
        if (Find(ReadPc()["mappings"] as JsonObject, name) is not JsonArray a) return null;
        var bytes = new byte[size];
        for (int i = 0; i < size && i < a.Count; i++) bytes[i] = (byte)a[i]!.GetValue<int>();
        return bytes;
    }

    // Downloads come from --net-dir: the file named as the url's last part.
    public void Download(string url, string path, Action<int>? progress)
    {
        var dst = Guard(path, "download");
        if (netDir is null) throw new IOException("The sandbox has no network (no --net-dir): " + url + " could not be fetched.");
        var src = Path.Combine(netDir, Path.GetFileName(url));
        if (!File.Exists(src)) throw new FileNotFoundException("Not found in --net-dir: " + Path.GetFileName(url), src);
        using var i = File.OpenRead(src);
        using var o = new FileStream(dst, FileMode.Create, FileAccess.Write);
        var buf = new byte[81920];
        long done = 0;
        for (int n; (n = i.Read(buf, 0, buf.Length)) > 0;)
        {
            o.Write(buf, 0, n);
            done += n;
            progress?.Invoke(i.Length == 0 ? 100 : (int)(done * 100 / i.Length));
        }
        progress?.Invoke(100);
    }

    // A shortcut is a small text file.
    public void CreateShortcut(string lnk, string target, string args, string folder, string description)
    {
        var full = Guard(lnk, "create a shortcut");
        File.WriteAllText(full, $"target={target}\nargs={args}\nfolder={folder}\ndescription={description}\n");
    }

    public string? ShortcutTarget(string lnk)
    {
        var full = Full(lnk);
        if (!File.Exists(full)) return null;
        return File.ReadAllLines(full).FirstOrDefault(l => l.StartsWith("target=", StringComparison.Ordinal))?["target=".Length..];
    }

    private string UserDir => Path.Combine(root, "Users", "pilot");

    // Windows takes '\' as a separator; here it would be part of a name.
    private static string Full(string path) => Path.GetFullPath(path.Replace('\\', '/'));

    private string Guard(string path, string what)
    {
        var full = Full(path);
        if (!full.StartsWith(root + "/", StringComparison.Ordinal))
            throw new GuardViolation($"Refused to {what} outside the sandbox {root}: {full}");
        return full;
    }

    // Windows refuses to change a read-only file; root here would not be stopped by its mode bits.
    private static void WritableOnWindows(string full)
    {
        if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0)
            throw new UnauthorizedAccessException($"Access to the path \"{full}\" is denied (read-only).");
    }

    private Dictionary<string, string?> EnvOf(JsonObject pc)
    {
        var env = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["USERPROFILE"] = UserDir,
            ["APPDATA"] = Path.Combine(UserDir, "AppData", "Roaming"),
            ["LOCALAPPDATA"] = Path.Combine(UserDir, "AppData", "Local"),
            ["ProgramFiles"] = Path.Combine(root, "Program Files"),
            ["ProgramW6432"] = Path.Combine(root, "Program Files"),
            ["ProgramFiles(x86)"] = Path.Combine(root, "Program Files (x86)"),
        };
        if (pc["env"] is JsonObject extra)
        {
            var set = extra.Select(kv => (kv.Key, Value: kv.Value is JsonValue v ? Expand(Text(v), env) : null)).ToList();
            foreach (var (k, v) in set) env[k] = v;
        }
        return env;
    }

    // %NAME% expands as Windows expands REG_EXPAND_SZ: unknown names stay as written.
    private static string Expand(string s, Dictionary<string, string?> env) =>
        Regex.Replace(s, "%([^%]+)%", m => env.TryGetValue(m.Groups[1].Value, out var v) && v is not null ? v : m.Value);

    private JsonObject? RegistryKey(JsonObject pc, string hive, string key) =>
        Find(pc["registry"] as JsonObject, hive + "\\" + key) as JsonObject;

    private static JsonNode? Find(JsonObject? o, string name) =>
        o?.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    // A number is a DWORD; a string is expanded.
    private static object? RegistryData(JsonValue v, Dictionary<string, string?> env) =>
        v.TryGetValue(out string? s) ? Expand(s!, env) : v.TryGetValue(out int i) ? i : v.TryGetValue(out long l) ? l : null;

    private static string Text(JsonValue v) => v.TryGetValue(out string? s) ? s! : v.ToJsonString();

    // A test may be rewriting pc.json while a run watches it, so a half-written file is read again.
    private JsonObject ReadPc()
    {
        for (int attempt = 0; ; attempt++)
        {
            try { lock (pcLock) return JsonNode.Parse(File.ReadAllText(pcFile)) as JsonObject ?? throw new JsonException("pc.json is not an object"); }
            catch (Exception e) when (attempt < 5 && e is JsonException or IOException) { Thread.Sleep(50); }
        }
    }

    // Changes pc.json (a process ended or started): read, change, write back.
    private void ChangePc(Action<JsonObject> change)
    {
        lock (pcLock)
        {
            var pc = ReadPc();
            change(pc);
            File.WriteAllText(pcFile, pc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }
    }
}
