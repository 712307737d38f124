using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// This package's telemetry bridge, run out of sight for the length of the game: what it has said
/// tells whether it sends anything. Its lines arrive on another thread, so the state is kept under
/// a lock.
/// </summary>
internal sealed class MotionLink : IDisposable
{
    private readonly object gate = new();
    private readonly Log log;
    private bool reading = true;
    private bool saidOther;     // a line other than the waiting line: it found a game (or failed)
    private bool flowing;       // game found and not closed since
    private bool closedLast;    // the previous line was the game-closed line
    private bool eased;         // the game-closed line, then the exit line
    private string? last;

    private MotionLink(Log log) => this.log = log;

    public IProcessHandle Child { get; private set; } = null!;
    public string? LastEvent { get { lock (gate) return last; } }
    public bool Idle { get { lock (gate) return !saidOther; } }
    public bool EasedToRest { get { lock (gate) return eased; } }

    // The bridge says when the game is found and when it closed, so its lines tell while it runs;
    // one that ended without its closed line sends nothing. The clock is not needed.
    public bool PacketsFlowing(DateTime now) { lock (gate) return flowing && !Child.HasExited; }

    /// <summary>Starts the bridge out of sight; throws when it cannot start.</summary>
    public static MotionLink Start(IHost host, Log log, string exe, string folder, IDictionary<string, string>? env, bool simHub, MotionPorts ports)
    {
        var link = new MotionLink(log);
        link.Child = host.StartHidden(exe, MotionPorts.BridgeArgs(ports, simHub), folder, env, link.OnLine);
        return link;
    }

    private void OnLine(string line)
    {
        if (line is null) return;
        lock (gate)
        {
            if (!reading) return;
            last = line;
            if (line != Bundle.BridgeWaitingLine) saidOther = true;
            if (line == Bundle.BridgeGameFoundLine) flowing = true;
            else if (line == Bundle.BridgeGameClosedLine) flowing = false;
            else if (line == Bundle.BridgeExitLine && closedLast) eased = true;
            closedLast = line == Bundle.BridgeGameClosedLine;
        }
        log.Write("motion link: " + line);
    }

    /// <summary>Whether a program file lies in this package's bridge folder.</summary>
    public static bool IsOurs(Paths paths, string? path) => Paths.Under(path, paths.Bridge);

    /// <summary>
    /// Ends this package's bridges that run with no game (they send nothing), so their files can
    /// change. With the game running they are left alone.
    /// </summary>
    public static void EndIdleOurs(IHost host, Paths paths, Log log)
    {
        if (host.Processes(Bundle.GameProcess).Count > 0) return;
        foreach (var p in host.Processes(Bundle.BridgeProcess))
        {
            if (!IsOurs(paths, host.ProcessImagePath(p.Pid))) continue;
            using var h = host.Hold(p);
            if (h is null) { log.Write("this package's motion link " + p + " had already ended"); continue; }
            h.Kill();
            // Its program file stays locked until it has gone: up to 2 seconds.
            for (var i = 0; i < 8 && !h.HasExited; i++) host.Sleep(250);
            log.Write("ended this package's motion link " + p + ", which ran with no game"
                + (h.HasExited ? "" : "; it had not gone 2 s later"));
        }
    }

    // Stops reading and lets go of the process handle; the bridge itself runs on and closes by
    // itself when the game closes.
    public void Dispose()
    {
        lock (gate) reading = false;
        Child.Dispose();
    }
}
