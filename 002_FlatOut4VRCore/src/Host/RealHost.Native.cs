/*
 * Declares the Windows calls RealHost makes for processes, tokens, file moves, the shell window
 * and the UDP table, along with the constants passed to them. Native runs one such call and
 * returns a fallback the caller chooses when the platform lacks the call. TokenElevated combines
 * the two token calls into a yes, no or unknown answer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FlatOut4VR.Host;

// The Windows calls RealHost makes, and what stands for them where Windows is absent.
internal sealed partial class RealHost
{
    /// <summary>
    /// These are the access masks and the token information class handed to the process and token
    /// calls below.
    /// </summary>
    private const int QueryLimited = 0x1000, TokenQuery = 0x0008, TokenElevation = 20;
    /// <summary>
    /// These are MoveFileEx flag bits. Each is a separate bit, so they can be combined with bitwise
    /// OR.
    /// </summary>
    private const int MoveReplaceExisting = 0x1, MoveCopyAllowed = 0x2, MoveWriteThrough = 0x8;
    /// <summary>
    /// Address family and table class arguments for GetExtendedUdpTable.
    /// </summary>
    private const int AfInet = 2, UdpTableOwnerPid = 1;

    // Off Windows (Mono) the Windows libraries and calls are missing.
    private static bool NoPlatform(Exception e) =>
        e is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException or NotImplementedException;

    /// <summary>
    /// Only the exceptions NoPlatform recognises turn into the unknown value; any other exception
    /// still propagates to the caller.
    /// </summary>
    private static T Native<T>(Func<T> ask, T unknown)
    {
        try { return ask(); }
        catch (Exception e) when (NoPlatform(e)) { return unknown; }
    }

    // TokenElevation: non-zero when the token is elevated; null when the token cannot be read.
    private static bool? TokenElevated(IntPtr process)
    {
        // A token that cannot be opened gives null rather than false, so callers can tell an
        // unknown state from not elevated.
        if (!OpenProcessToken(process, TokenQuery, out var token)) return null;
        // The out int serves as the 4-byte TOKEN_ELEVATION buffer. The token opened above is
        // closed in finally, whether the query succeeds, fails or throws.
        try { return GetTokenInformation(token, TokenElevation, out var elevated, 4, out _) ? elevated != 0 : null; }
        finally { CloseHandle(token); }
    }

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "MoveFileExW")]
    private static extern bool MoveFileEx(string from, string to, int flags);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int cls, out int info, int length, out int returned);
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr window, out int pid);
    /// <summary>
    /// Unlike the bool calls, this one returns an error code. Its size is in and out, so a first
    /// call with too small a buffer reports the size needed.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int cls, int reserved);
}
