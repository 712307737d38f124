/*
 * Answers the host's process questions inside the sandbox by merging two sources: the process
 * entries in pc.json, read through ReadPc and changed through ChangePc, and the real child
 * processes that Launch started, kept in the started list. Queries look at both, and launched
 * processes count only while they are still running. OpenUrl adds a pc.json entry the way Steam
 * would start an app, and PcHandle removes one to end it. DeleteAfterExit hands file removal to a
 * detached shell that waits for this process to end.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FlatOut4VR.Core;

namespace FlatOut4VR.Host;

// The sandbox's processes: pc.json's list (the game, GameLink, the motion programs) and the
// real processes this sandbox started (the motion link, an installer).
internal sealed partial class SandboxHost
{
    /// <summary>
    /// Holds every process Launch started, exited or not; every read and write locks the list
    /// itself.
    /// </summary>
    private readonly List<Started> started = new();

    /// <summary>
    /// Pid is recorded at launch. Image is the full path Launch resolved, and Name is that path's
    /// file name without its extension.
    /// </summary>
    private sealed record Started(Process Proc, int Pid, string Name, string Image, DateTime At);

    /// <summary>
    /// Names match ignoring case, and a pc.json entry with no name never matches a non-null name.
    /// Launched processes that have exited are left out.
    /// </summary>
    public List<ProcInfo> Processes(string name)
    {
        var list = PcProcesses(ReadPc()).Where(p => Same(Str(p, "name"), name))
            .Select(p => new ProcInfo(Str(p, "name")!, Pid(p), At(p))).ToList();
        lock (started)
            list.AddRange(started.Where(s => Same(s.Name, name) && !s.Proc.HasExited).Select(s => new ProcInfo(s.Name, s.Pid, s.At)));
        return list;
    }

    /// <summary>
    /// A live launched process with this pid and name wins and gives a RealHandle. Otherwise the
    /// pid must exist in pc.json under the same name, or the result is null.
    /// </summary>
    public IProcessHandle? Hold(ProcInfo p)
    {
        Started? s;
        lock (started) s = started.FirstOrDefault(x => x.Pid == p.Pid && Same(x.Name, p.Name) && !x.Proc.HasExited);
        if (s is not null) return new RealHandle(s.Proc, s.Pid);
        return PcProcess(ReadPc(), p.Pid) is { } e && Same(Str(e, "name"), p.Name) ? new PcHandle(this, p.Pid) : null;
    }

    /// <summary>
    /// A pc.json image goes through Expand using the environment pc.json holds. A launched process
    /// returns its path exactly as Launch resolved it.
    /// </summary>
    public string? ProcessImagePath(int pid)
    {
        lock (started)
            if (started.FirstOrDefault(x => x.Pid == pid && !x.Proc.HasExited) is { } s) return s.Image;
        var pc = ReadPc();
        return PcProcess(pc, pid) is { } e && Str(e, "image") is { } image ? Expand(image, EnvOf(pc)) : null;
    }

    /// <summary>
    /// The answer has three states: launched processes always report false, a pc.json entry reports
    /// its elevated flag (false when the flag is absent), and an unknown pid gives null.
    /// </summary>
    public bool? IsProcessElevated(int pid)
    {
        lock (started)
            if (started.Any(x => x.Pid == pid && !x.Proc.HasExited)) return false;
        return PcProcess(ReadPc(), pid) is { } e ? e["elevated"]?.GetValue<bool>() ?? false : null;
    }

    /// <summary>
    /// Only pc.json entries whose udp array contains the port are reported; launched processes
    /// never appear here.
    /// </summary>
    public IEnumerable<int> UdpListenerPids(int port) =>
        PcProcesses(ReadPc()).Where(p => p["udp"] is JsonArray u && u.Any(x => x?.GetValue<int>() == port)).Select(Pid).ToList();

    public IProcessHandle StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine)
    {
        // Output is redirected, and the handler is attached before BeginOutputReadLine starts the
        // asynchronous reads.
        var proc = Launch(exe, args, folder, env, true);
        // Data is null once the stream has ended, and that final event is not passed on.
        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        proc.BeginOutputReadLine();
        return new RealHandle(proc, proc.Id);
    }

    // No permission prompt here: the program just runs.
    public int RunShellAndWait(string exe, string args)
    {
        // The program runs from its own folder without redirection, and the call blocks until it
        // exits. Launch's sandbox check still applies.
        var proc = Launch(exe, args, Path.GetDirectoryName(Full(exe))!, null, false);
        proc.WaitForExit();
        return proc.ExitCode;
    }

    // Steam's stand-in: rungameid starts the app's process in pc.json. Other links would open a
    // browser, which the sandbox has not.
    public void OpenUrl(string url)
    {
        // Only a bare rungameid link with digits matches. The id then picks the game or GameLink
        // process name, and any other id or link is ignored.
        var m = Regex.Match(url, @"^steam://rungameid/(\d+)$");
        var name = !m.Success ? null : m.Groups[1].Value switch
        {
            Bundle.GameAppId => Bundle.GameProcess,
            Bundle.GameLinkAppId => Bundle.GameLinkProcess,
            _ => null,
        };
        if (name is null) return;
        // The image is null when SteamPath or the manifest is not found, and the entry is still
        // added with a null image.
        var image = SteamAppExe(m.Groups[1].Value, name);
        ChangePc(pc =>
        {
            if (pc["processes"] is not JsonArray list) pc["processes"] = list = new JsonArray();
            // Steam does not start an app that already runs.
            if (list.OfType<JsonObject>().Any(p => Same(Str(p, "name"), name))) return;
            // The new pid is the largest existing pid plus 4, or 4004 when there are none. For
            // example, pids 4004 and 4012 give 4016.
            list.Add(new JsonObject
            {
                ["name"] = name,
                ["pid"] = list.OfType<JsonObject>().Select(Pid).DefaultIfEmpty(4000).Max() + 4,
                ["image"] = image,
                ["elevated"] = false,
                ["window"] = true,
                ["udp"] = new JsonArray(),
                ["started"] = DateTime.Now.ToString("s"),
            });
        });
    }

    // A detached shell waits for this process to end, then takes the files out.
    public void DeleteAfterExit(string file, string? folder, string? parent)
    {
        // Each path passes Guard before the shell sees it. An absent folder or parent becomes an
        // empty string, which the script's -z tests skip.
        var f = Guard(file, "delete");
        var d = folder is null ? "" : Guard(folder, "delete");
        var p = parent is null ? "" : Guard(parent, "delete");
        // The positional arguments are: $1 this process's pid, $2 the file, $3 a folder removed
        // recursively, and $4 a parent removed by rmdir only if it is empty. The first exec
        // detaches the shell's streams.
        const string script = "exec </dev/null >/dev/null 2>&1; while kill -0 \"$1\"; do sleep 0.2; done; " +
                              "rm -f \"$2\"; [ -z \"$3\" ] || rm -rf \"$3\"; [ -z \"$4\" ] || rmdir \"$4\"";
        // Every word, the script included, is wrapped by Quote so the line splits back into
        // exactly these arguments. For example, it's becomes 'it'\''s'.
        var psi = new ProcessStartInfo("/bin/sh", string.Join(" ", new[] { "-c", script, "sh", Process.GetCurrentProcess().Id.ToString(), f, d, p }.Select(Quote)))
        {
            UseShellExecute = false,
        };
        // Dispose only releases the Process object; the shell keeps running and is not recorded in
        // started.
        Process.Start(psi)!.Dispose();
    }

    private Process Launch(string exe, string args, string folder, IDictionary<string, string>? env, bool redirect)
    {
        // The exe must lie strictly under root or netDir. The trailing slash in the ordinal check
        // means root /sb rejects /sb2/x.
        var file = Full(exe);
        if (!file.StartsWith(root + "/", StringComparison.Ordinal) && !(netDir is not null && file.StartsWith(netDir + "/", StringComparison.Ordinal)))
            throw new GuardViolation($"Refused to start a program outside the sandbox {root}: {file}");
        // Mono runs a managed .exe given to Process.Start itself.
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Full(folder),
            RedirectStandardOutput = redirect,
        };
        // This variable is set before the caller's env, so a caller entry with the same name
        // replaces it.
        psi.EnvironmentVariables["FLATOUT4VR_SANDBOX"] = root;
        if (env is not null)
            foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var proc = Process.Start(psi)!;
        // The process is recorded under the lock right after it starts, so Processes, Hold and the
        // other queries can see it.
        lock (started) started.Add(new Started(proc, proc.Id, Path.GetFileNameWithoutExtension(file), file, DateTime.Now));
        return proc;
    }

    // The app's exe in its Steam folder, from SteamPath and the app's manifest; null when not found.
    private string? SteamAppExe(string app, string name)
    {
        // The path is built as SteamPath/steamapps/common/installdir/name.exe. Unlike
        // Locator.FindApp, this checks only the main Steam folder and ignores StateFlags.
        if (RegistryValue("HKCU", @"Software\Valve\Steam", "SteamPath") is not string steam) return null;
        var acf = Path.Combine(Full(steam), "steamapps", $"appmanifest_{app}.acf");
        if (!File.Exists(acf)) return null;
        // The regex takes the first quoted installdir value, with no unescaping.
        var m = Regex.Match(File.ReadAllText(acf), "\"installdir\"\\s+\"([^\"]+)\"");
        return m.Success ? Path.Combine(Full(steam), "steamapps", "common", m.Groups[1].Value, name + ".exe") : null;
    }

    private void RemovePcProcess(int pid) =>
        ChangePc(pc =>
        {
            // Matches are collected into a list first, because removing from the JsonArray while
            // enumerating it would throw.
            if (pc["processes"] is JsonArray list)
                foreach (var e in list.OfType<JsonObject>().Where(e => Pid(e) == pid).ToList()) list.Remove(e);
        });

    private static IEnumerable<JsonObject> PcProcesses(JsonObject pc) => (pc["processes"] as JsonArray)?.OfType<JsonObject>() ?? [];
    private static JsonObject? PcProcess(JsonObject pc, int pid) => PcProcesses(pc).FirstOrDefault(p => Pid(p) == pid);
    /// <summary>
    /// An entry without a pid reads as 0.
    /// </summary>
    private static int Pid(JsonObject p) => p["pid"]?.GetValue<int>() ?? 0;
    /// <summary>
    /// A missing or non-string value gives null instead of throwing.
    /// </summary>
    private static string? Str(JsonObject p, string key) => p[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// The value is parsed from the "s" format that OpenUrl writes; a missing or unparsable value
    /// gives null.
    /// </summary>
    private static DateTime? At(JsonObject p) => DateTime.TryParse(Str(p, "started"), out var t) ? t : null;
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    // Mono splits the argument line as a shell does: single quotes keep everything as written.
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>A pc.json process: closing its window or ending it takes its entry out.</summary>
    private sealed class PcHandle(SandboxHost host, int pid) : IProcessHandle
    {
        public int Pid => pid;
        /// <summary>
        /// The answer comes from re-reading pc.json on each call: the process has exited once its
        /// entry is gone. There is never an exit code.
        /// </summary>
        public bool HasExited => PcProcess(host.ReadPc(), pid) is null;
        public int? ExitCode => null;

        public bool CloseMainWindow()
        {
            // Only entries with window true close this way. Others report false and stay, although
            // Kill still removes them.
            if (PcProcess(host.ReadPc(), pid)?["window"]?.GetValue<bool>() != true) return false;
            host.RemovePcProcess(pid);
            return true;
        }

        public void Kill() => host.RemovePcProcess(pid);
        public void Dispose() { }
    }

    /// <summary>A real process the sandbox started; the sandbox keeps it, so Dispose leaves it be.</summary>
    private sealed class RealHandle(Process proc, int pid) : IProcessHandle
    {
        public int Pid => pid;
        public bool HasExited => proc.HasExited;
        /// <summary>
        /// ExitCode is read only after exit, because Process.ExitCode throws while the process is
        /// still running.
        /// </summary>
        public int? ExitCode => proc.HasExited ? proc.ExitCode : null;
        public bool CloseMainWindow() => proc.CloseMainWindow();
        public void Kill() => proc.Kill();
        public void Dispose() { }
    }
}
