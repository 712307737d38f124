namespace FlatOut4VR.Host;

// placeholder until written
internal sealed class SandboxHost(string root, string? netDir) : IHost
{
    public string? Root => throw new NotImplementedException();
    public bool IsSandbox => throw new NotImplementedException();
    public DateTime Now => throw new NotImplementedException();
    public void Sleep(int ms) => throw new NotImplementedException();
    public string? Env(string name) => throw new NotImplementedException();
    public string DesktopDir() => throw new NotImplementedException();
    public string StartMenuProgramsDir() => throw new NotImplementedException();
    public bool SelfElevated() => throw new NotImplementedException();
    public bool ShellElevated() => throw new NotImplementedException();
    public string SelfExePath => throw new NotImplementedException();
    public byte[] SelfExeBytes() => throw new NotImplementedException();
    public string? TestPin(string key) => throw new NotImplementedException();
    public bool FileExists(string path) => throw new NotImplementedException();
    public bool DirExists(string path) => throw new NotImplementedException();
    public Stream OpenRead(string path) => throw new NotImplementedException();
    public byte[] ReadAllBytes(string path) => throw new NotImplementedException();
    public void WriteAllBytesDurable(string path, byte[] data) => throw new NotImplementedException();
    public void MoveFile(string from, string to) => throw new NotImplementedException();
    public void DeleteFile(string path) => throw new NotImplementedException();
    public void CreateDir(string path) => throw new NotImplementedException();
    public void DeleteDir(string path) => throw new NotImplementedException();
    public IEnumerable<string> ListFiles(string dir, string pattern, bool recursive) => throw new NotImplementedException();
    public IEnumerable<string> ListDirs(string dir) => throw new NotImplementedException();
    public FileAttributes GetAttributes(string path) => throw new NotImplementedException();
    public void SetAttributes(string path, FileAttributes attributes) => throw new NotImplementedException();
    public void MakeWritable(string path) => throw new NotImplementedException();
    public void DeleteAfterExit(string file, string? folder, string? parent) => throw new NotImplementedException();
    public object? RegistryValue(string hive, string key, string name) => throw new NotImplementedException();
    public string[] RegistryValueNames(string hive, string key) => throw new NotImplementedException();
    public List<ProcInfo> Processes(string name) => throw new NotImplementedException();
    public IProcessHandle? Hold(ProcInfo p) => throw new NotImplementedException();
    public string? ProcessImagePath(int pid) => throw new NotImplementedException();
    public bool? IsProcessElevated(int pid) => throw new NotImplementedException();
    public IEnumerable<int> UdpListenerPids(int port) => throw new NotImplementedException();
    public IProcessHandle StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine) => throw new NotImplementedException();
    public int RunShellAndWait(string exe, string args) => throw new NotImplementedException();
    public void OpenUrl(string url) => throw new NotImplementedException();
    public byte[]? ReadMapping(string name, int size) => throw new NotImplementedException();
    public void Download(string url, string path, Action<int>? progress) => throw new NotImplementedException();
    public void CreateShortcut(string lnk, string target, string args, string folder, string description) => throw new NotImplementedException();
    public string? ShortcutTarget(string lnk) => throw new NotImplementedException();
}
