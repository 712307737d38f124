namespace FlatOut4VR.Host;

/// <summary>
/// Everything the program does to the PC: files, registry, processes, shortcuts and the shell.
/// RealHost is the Windows PC; SandboxHost is a folder that stands for one.
/// </summary>
internal interface IHost
{
    /// <summary>The sandbox's root folder; null on the real PC.</summary>
    string? Root { get; }
    bool IsSandbox { get; }
    DateTime Now { get; }
    void Sleep(int ms);

    // The environment and the shell's folders.
    string? Env(string name);
    string DesktopDir();
    string StartMenuProgramsDir();
    bool SelfElevated();
    bool ShellElevated();
    string SelfExePath { get; }
    byte[] SelfExeBytes();
    /// <summary>A test's value for a pinned fact (a hash, a size); always null on the real PC.</summary>
    string? TestPin(string key);

    // Files and folders.
    bool FileExists(string path);
    bool DirExists(string path);
    Stream OpenRead(string path);
    byte[] ReadAllBytes(string path);
    /// <summary>Writes the whole file and flushes it to the disk before returning.</summary>
    void WriteAllBytesDurable(string path, byte[] data);
    /// <summary>Moves a file, replacing the target when it exists.</summary>
    void MoveFile(string from, string to);
    void DeleteFile(string path);
    void CreateDir(string path);
    void DeleteDir(string path);
    IEnumerable<string> ListFiles(string dir, string pattern, bool recursive);
    IEnumerable<string> ListDirs(string dir);
    FileAttributes GetAttributes(string path);
    void SetAttributes(string path, FileAttributes attributes);
    /// <summary>Clears the read-only mark.</summary>
    void MakeWritable(string path);
    /// <summary>Once this process has ended, deletes a file, a folder with what is left in it, and that folder's parent when empty (each when given).</summary>
    void DeleteAfterExit(string file, string? folder, string? parent);

    // The registry: hive is "HKLM" or "HKCU". A missing key or value gives null.
    object? RegistryValue(string hive, string key, string name);
    string[] RegistryValueNames(string hive, string key);

    // Processes.
    List<ProcInfo> Processes(string name);
    /// <summary>A handle on a running process; null when the pid has gone or now belongs to another program.</summary>
    IProcessHandle? Hold(ProcInfo p);
    string? ProcessImagePath(int pid);
    bool? IsProcessElevated(int pid);
    /// <summary>The pids that listen on a UDP port.</summary>
    IEnumerable<int> UdpListenerPids(int port);
    /// <summary>Starts a program out of sight and hands each line it writes to onLine.</summary>
    IProcessHandle StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine);
    /// <summary>Runs a program through the shell (with Windows' permission prompt) and gives its exit code; -1223 when the prompt was refused.</summary>
    int RunShellAndWait(string exe, string args);
    void OpenUrl(string url);
    /// <summary>The first bytes of a named shared memory block; null when there is none.</summary>
    byte[]? ReadMapping(string name, int size);

    // Downloads and shortcuts.
    /// <summary>Downloads url to path, telling the percent done; throws when it fails.</summary>
    void Download(string url, string path, Action<int>? progress);
    void CreateShortcut(string lnk, string target, string args, string folder, string description);
    string? ShortcutTarget(string lnk);
}

/// <summary>A process this program holds: to close, end or watch it.</summary>
internal interface IProcessHandle : IDisposable
{
    int Pid { get; }
    bool HasExited { get; }
    /// <summary>Null while it runs, or when the platform cannot tell.</summary>
    int? ExitCode { get; }
    bool CloseMainWindow();
    void Kill();
}

/// <summary>One running process, as a snapshot.</summary>
internal sealed class ProcInfo(string name, int pid, DateTime? startTime)
{
    public string Name { get; } = name;
    public int Pid { get; } = pid;
    public DateTime? StartTime { get; } = startTime;
    public override string ToString() => $"{Name} (pid {Pid}" + (StartTime is { } t ? $", started {t:s})" : ")");
}

/// <summary>A change outside the sandbox's root: a bug, never an answer.</summary>
internal sealed class GuardViolation(string message) : Exception(message) { }
