using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

internal sealed class MotionLink : IDisposable
{
    public IProcessHandle Child { get; private set; } = null!;
    public string? LastEvent { get; private set; }
    public bool Idle => throw new NotImplementedException();
    public bool EasedToRest => throw new NotImplementedException();
    public bool PacketsFlowing(DateTime now) => throw new NotImplementedException();
    public static MotionLink Start(IHost host, Log log, string exe, string folder, IDictionary<string, string>? env, bool simHub, MotionPorts ports) => throw new NotImplementedException();
    public static bool IsOurs(Paths paths, string? path) => throw new NotImplementedException();
    public static void EndIdleOurs(IHost host, Paths paths, Log log) => throw new NotImplementedException();
    public void Dispose() { }
}
