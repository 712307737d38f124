namespace FlatOut4VR.Core;

/// <summary>The program that drives the rig.</summary>
internal enum Motion { None, GameLink, SimHub, Srs }

/// <summary>Which motion program the next Play uses: the words, the names, and what this PC has.</summary>
internal static class MotionChoice
{
    /// <summary>The programs offered, in the order they are detected.</summary>
    public static readonly Motion[] Programs = [Motion.GameLink, Motion.SimHub, Motion.Srs];

    /// <summary>The word of --motion, --select and the install record; null for none.</summary>
    public static string? Id(Motion m) => m switch
    {
        Motion.GameLink => "gamelink", Motion.SimHub => "simhub", Motion.Srs => "srs", _ => null,
    };

    public static string Name(Motion m) => m switch
    {
        Motion.GameLink => "YawVR GameLink", Motion.SimHub => "SimHub", Motion.Srs => Bundle.SrsName, _ => "no motion program",
    };

    /// <summary>The program a word names; null for any other word.</summary>
    public static Motion? Parse(string? word)
    {
        foreach (var m in Programs)
            if (string.Equals(Id(m), word?.Trim(), StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    public static bool Installed(Facts f, Motion m) => m switch
    {
        Motion.GameLink => f.GameLinkFound, Motion.SimHub => f.SimHubInstalled, Motion.Srs => f.SrsInstalled, _ => false,
    };

    /// <summary>The first program on this PC, or None.</summary>
    public static Motion Detect(Facts f) => Programs.FirstOrDefault(m => Installed(f, m));

    public static Motion? OnRecord(State? st) => Parse(st?.MotionProgram);

    /// <summary>The recorded choice, else the program detected on this PC.</summary>
    public static Motion Selected(Facts f, State? st) => OnRecord(st) ?? Detect(f);

    /// <summary>--motion when it names a program, else the selected one.</summary>
    public static Motion Resolve(Facts f, State? st, string? motion) => Parse(motion) ?? Selected(f, st);
}
