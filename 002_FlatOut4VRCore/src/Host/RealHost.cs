using System.ComponentModel;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace FlatOut4VR.Host;

/// <summary>
/// The Windows PC. Where the platform gives no answer (Mono off Windows: no kernel32, no COM) a
/// question is answered unknown, null or empty rather than throwing, so the window still opens.
/// </summary>
internal sealed partial class RealHost : IHost
{
    public string? Root => null;
    public bool IsSandbox => false;
    public DateTime Now => DateTime.Now;
    public void Sleep(int ms) => Thread.Sleep(ms);

    // Windows always sets the AppData variables; off Windows they come from the shell folders,
    // so the window still opens.
    public string? Env(string name) => Environment.GetEnvironmentVariable(name) ?? name.ToUpperInvariant() switch
    {
        "APPDATA" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LOCALAPPDATA" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        _ => null,
    };
    public string DesktopDir() => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    public string StartMenuProgramsDir() => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public bool SelfElevated() => Native(() => TokenElevated(GetCurrentProcess()) == true, false);

    // The shell is the process that owns the desktop's shell window (explorer).
    public bool ShellElevated() => Native(() =>
    {
        var w = GetShellWindow();
        if (w == IntPtr.Zero) return false;
        GetWindowThreadProcessId(w, out var pid);
        return pid != 0 && IsProcessElevated(pid) == true;
    }, false);

    // The entry assembly is this program's file; under Mono MainModule would be mono itself.
    public string SelfExePath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } l ? l : Process.GetCurrentProcess().MainModule!.FileName;
    public byte[] SelfExeBytes() => File.ReadAllBytes(SelfExePath);
    public string? TestPin(string key) => null;

    // --- Files and folders ---
    public bool FileExists(string path) => File.Exists(path);
    public bool DirExists(string path) => Directory.Exists(path);
    public Stream OpenRead(string path) => File.OpenRead(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytesDurable(string path, byte[] data)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        fs.Write(data, 0, data.Length);
        fs.Flush(true);
    }

    // One call that replaces the target and reaches the disk before it returns; a copy when the
    // target lies on another drive.
    public void MoveFile(string from, string to)
    {
        bool moved;
        try { moved = MoveFileEx(from, to, MoveReplaceExisting | MoveCopyAllowed | MoveWriteThrough); }
        catch (Exception e) when (NoPlatform(e))
        {
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
            return;
        }
        if (moved) return;
        var err = Marshal.GetLastWin32Error();
        var why = new Win32Exception(err).Message + ": " + from + " -> " + to;
        throw err == 5 ? new UnauthorizedAccessException(why) : new IOException(why, err);
    }

    public void DeleteFile(string path) => File.Delete(path);
    public void CreateDir(string path) => Directory.CreateDirectory(path);
    public void DeleteDir(string path) => Directory.Delete(path, false);
    public IEnumerable<string> ListFiles(string dir, string pattern, bool recursive) =>
        Directory.GetFiles(dir, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    public IEnumerable<string> ListDirs(string dir) => Directory.GetDirectories(dir);
    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
    public void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);
    public void MakeWritable(string path) => File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);

    // This program's own file cannot be deleted while it runs: a hidden cmd waits for this pid to
    // go, then deletes the file, the folder, and the parent when it is left empty.
    public void DeleteAfterExit(string file, string? folder, string? parent)
    {
        var pid = Process.GetCurrentProcess().Id;
        var clean = $"del /f /q \"{file}\" 2>nul"
            + (folder is null ? "" : $" & rd /s /q \"{folder}\" 2>nul")
            + (parent is null ? "" : $" & rd \"{parent}\" 2>nul");
        var args = $"/c for /l %i in (0,0,1) do @(tasklist /nh /fi \"PID eq {pid}\" | find \" {pid} \" >nul && ping -n 2 127.0.0.1 >nul || ({clean} & exit))";
        // Started outside the folders it deletes, since a folder in use as cmd's own cannot go.
        using var _ = Process.Start(new ProcessStartInfo("cmd.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath(),
        });
    }

    // --- Registry: HKLM in its 64-bit view, so a 32-bit build sees what 64-bit installers wrote ---
    public object? RegistryValue(string hive, string key, string name)
    {
        using var k = OpenKey(hive, key);
        return k?.GetValue(name);
    }

    public string[] RegistryValueNames(string hive, string key)
    {
        using var k = OpenKey(hive, key);
        return k?.GetValueNames() ?? [];
    }

    private static RegistryKey? OpenKey(string hive, string key)
    {
        var lm = hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase);
        try
        {
            // 32-bit installers write HKLM's keys to its 32-bit view (WOW6432Node): looked at where
            // the 64-bit view has no such key.
            foreach (var view in lm ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : [RegistryView.Default])
            {
                using var root = RegistryKey.OpenBaseKey(lm ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view);
                if (root.OpenSubKey(key) is { } k) return k;
            }
            return null;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException || NoPlatform(e)) { return null; }
    }

    // --- Processes ---
    public List<ProcInfo> Processes(string name)
    {
        var list = new List<ProcInfo>();
        foreach (var p in Process.GetProcessesByName(name))
            using (p) list.Add(new ProcInfo(p.ProcessName, p.Id, Started(p)));
        return list;
    }

    // A pid is reused once its process ends: the same name and start time tell it is still that program.
    public IProcessHandle? Hold(ProcInfo p)
    {
        Process proc;
        try { proc = Process.GetProcessById(p.Pid); }
        catch (ArgumentException) { return null; }
        try
        {
            if (proc.ProcessName.Equals(p.Name, StringComparison.OrdinalIgnoreCase)
                && !(p.StartTime is { } t && Started(proc) is { } s && s != t))
                return new Held(proc, p.Name);
        }
        catch (InvalidOperationException) { } // it ended meanwhile
        proc.Dispose();
        return null;
    }

    public string? ProcessImagePath(int pid) => Native(() =>
    {
        var h = OpenProcess(QueryLimited, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new System.Text.StringBuilder(1024);
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }, null);

    public bool? IsProcessElevated(int pid) => Native(() =>
    {
        var h = OpenProcess(QueryLimited, false, pid);
        if (h == IntPtr.Zero) return null;
        try { return TokenElevated(h); }
        finally { CloseHandle(h); }
    }, null);

    // MIB_UDPTABLE_OWNER_PID: a count, then rows of (address, port in network order, pid).
    public IEnumerable<int> UdpListenerPids(int port) => Native<IEnumerable<int>>(() =>
    {
        var size = 0;
        GetExtendedUdpTable(IntPtr.Zero, ref size, false, AfInet, UdpTableOwnerPid, 0);
        for (var tries = 0; tries < 3; tries++)
        {
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                var rc = GetExtendedUdpTable(buf, ref size, false, AfInet, UdpTableOwnerPid, 0);
                if (rc == 122) continue; // the table grew since its size was asked
                if (rc != 0) return [];
                var pids = new List<int>();
                var n = Marshal.ReadInt32(buf);
                for (var i = 0; i < n; i++)
                {
                    var raw = Marshal.ReadInt32(buf, 4 + i * 12 + 4);
                    if ((((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF)) == port) pids.Add(Marshal.ReadInt32(buf, 4 + i * 12 + 8));
                }
                return pids;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return [];
    }, []);

    public IProcessHandle StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        if (env is not null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return new Held(p, null);
    }

    // "runas" brings Windows' permission prompt; refusing it is error 1223 (ERROR_CANCELLED).
    public int RunShellAndWait(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" })
                ?? throw new InvalidOperationException(exe + " did not start");
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return -1223; }
    }

    public void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    public byte[]? ReadMapping(string name, int size)
    {
        try
        {
            using var m = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var v = m.CreateViewAccessor(0, size, MemoryMappedFileAccess.Read);
            var b = new byte[size];
            v.ReadArray(0, b, 0, size);
            return b;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException || NoPlatform(e)) { return null; }
    }

    // --- Downloads and shortcuts ---
    public void Download(string url, string path, Action<int>? progress)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var req = (HttpWebRequest)WebRequest.Create(url);
        using var resp = (HttpWebResponse)req.GetResponse();
        using var src = resp.GetResponseStream()!;
        using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        long total = resp.ContentLength, done = 0;
        var buf = new byte[81920];
        int n, last = -1;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            dst.Write(buf, 0, n);
            done += n;
            var pct = total > 0 ? (int)(done * 100 / total) : -1;
            if (pct != last && pct >= 0) progress?.Invoke(last = pct);
        }
        dst.Flush(true);
    }

    public void CreateShortcut(string lnk, string target, string args, string folder, string description)
    {
        var shell = WScriptShell() ?? throw new COMException("Windows Script Host (WScript.Shell) is not available");
        try
        {
            var sc = Com(shell, "CreateShortcut", BindingFlags.InvokeMethod, lnk)!;
            Com(sc, "TargetPath", BindingFlags.SetProperty, target);
            Com(sc, "Arguments", BindingFlags.SetProperty, args);
            Com(sc, "WorkingDirectory", BindingFlags.SetProperty, folder);
            Com(sc, "Description", BindingFlags.SetProperty, description);
            Com(sc, "Save", BindingFlags.InvokeMethod);
            Marshal.ReleaseComObject(sc);
        }
        finally { Marshal.ReleaseComObject(shell); }
    }

    public string? ShortcutTarget(string lnk)
    {
        try
        {
            if (WScriptShell() is not { } shell) return null;
            try
            {
                var sc = Com(shell, "CreateShortcut", BindingFlags.InvokeMethod, lnk)!;
                var target = Com(sc, "TargetPath", BindingFlags.GetProperty) as string;
                Marshal.ReleaseComObject(sc);
                return string.IsNullOrEmpty(target) ? null : target;
            }
            finally { Marshal.ReleaseComObject(shell); }
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException || NoPlatform(e)) { return null; }
    }

    // Null where COM or Windows Script Host is missing.
    private static object? WScriptShell()
    {
        try { return Type.GetTypeFromProgID("WScript.Shell") is { } t ? Activator.CreateInstance(t) : null; }
        catch (Exception e) when (NoPlatform(e)) { return null; }
    }

    // Late-bound COM, with the object's own error rather than the reflection wrapper.
    private static object? Com(object o, string member, BindingFlags how, params object[] args)
    {
        try { return o.GetType().InvokeMember(member, how, null, o, args); }
        catch (TargetInvocationException e) when (e.InnerException is { } inner) { ExceptionDispatchInfo.Capture(inner).Throw(); throw; }
    }

    private static DateTime? Started(Process p)
    {
        try { return p.StartTime; }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }

    /// <summary>A process this program started or holds.</summary>
    private sealed class Held(Process p, string? name) : IProcessHandle
    {
        public int Pid { get; } = p.Id;

        // A process of another user or an elevated one may refuse the query: then it has exited
        // when its pid is gone or belongs to another program.
        public bool HasExited
        {
            get
            {
                try { return p.HasExited; }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException)
                {
                    try
                    {
                        using var now = Process.GetProcessById(Pid);
                        return name is not null && !now.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception e2) when (e2 is ArgumentException or InvalidOperationException) { return true; }
                }
            }
        }

        public int? ExitCode
        {
            get
            {
                try { return p.HasExited ? p.ExitCode : null; }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
            }
        }

        public bool CloseMainWindow()
        {
            try { return p.CloseMainWindow(); }
            catch (Exception e) when (e is InvalidOperationException or NotSupportedException) { return false; }
        }

        // One that cannot be ended (gone already, or refused) shows in HasExited.
        public void Kill()
        {
            try { p.Kill(); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        }

        public void Dispose() => p.Dispose();
    }
}
