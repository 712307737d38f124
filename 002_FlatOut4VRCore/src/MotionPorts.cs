namespace FlatOut4VR.Core;

/// <summary>
/// The UDP ports the motion link sends to: Sim Racing Studio's and SimHub's (its DiRT Rally port).
/// The standard set is what both programs listen on out of the box.
/// </summary>
internal sealed class MotionPorts
{
    public int SimRacingStudio { get; set; } = Bundle.SrsApiPort;
    public int LinkSimHub { get; set; } = Bundle.SimHubDirtPort;

    // The names Parse reads and Describe writes.
    private const string SrsWord = "srs", SimHubWord = "simhub";

    public bool IsStandard => SimRacingStudio == Bundle.SrsApiPort && LinkSimHub == Bundle.SimHubDirtPort;

    public MotionPorts Copy() => new() { SimRacingStudio = SimRacingStudio, LinkSimHub = LinkSimHub };

    public string Describe() => $"{SrsWord}={SimRacingStudio} {SimHubWord}={LinkSimHub}";

    /// <summary>Why this set cannot be used, or null when it can.</summary>
    public string? Refusal()
    {
        foreach (var (name, port) in new[] { (Bundle.SrsName, SimRacingStudio), ("SimHub", LinkSimHub) })
            if (port is < 1024 or > 65535)
                return $"The {name} port {port} cannot be used: choose a port from 1024 to 65535.";
        if (SimRacingStudio == LinkSimHub)
            return $"The {Bundle.SrsName} and SimHub ports are both {SimRacingStudio}: choose two different ports.";
        return null;
    }

    /// <summary>
    /// Reads "standard", or name=port pairs (srs, simhub) that change the current set. Anything it
    /// cannot read gives null and the error.
    /// </summary>
    public static MotionPorts? Parse(string text, MotionPorts current, out string? error)
    {
        error = null;
        if (text.Trim().Equals("standard", StringComparison.OrdinalIgnoreCase)) return new MotionPorts();
        var next = current.Copy();
        var pairs = text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var kv = pair.Split('=');
            if (kv.Length != 2 || !int.TryParse(kv[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port))
            { error = $"'{pair}' is not a port: write {SrsWord}=PORT and/or {SimHubWord}=PORT, or standard."; return null; }
            switch (kv[0].Trim().ToLowerInvariant())
            {
                case SrsWord: next.SimRacingStudio = port; break;
                case SimHubWord: next.LinkSimHub = port; break;
                default: error = $"'{kv[0]}' names no port: write {SrsWord}=PORT and/or {SimHubWord}=PORT, or standard."; return null;
            }
        }
        if (pairs.Length == 0) { error = $"No port given: write {SrsWord}=PORT and/or {SimHubWord}=PORT, or standard."; return null; }
        return next;
    }

    /// <summary>The recorded ports when they can be used, else the standard ones.</summary>
    public static MotionPorts InUse(State? st) => st?.Ports is { } p && p.Refusal() is null ? p.Copy() : new MotionPorts();

    /// <summary>The bridge's argument line, with the port switches where the ports are not the standard ones.</summary>
    public static string BridgeArgs(MotionPorts ports, bool simHub) =>
        (simHub ? Bundle.BridgeArgsSimHub : Bundle.BridgeArgsSrs)
        + (ports.SimRacingStudio != Bundle.SrsApiPort ? " --srs-port " + ports.SimRacingStudio : "")
        + (ports.LinkSimHub != Bundle.SimHubDirtPort ? " --simhub-port " + ports.LinkSimHub : "");
}
