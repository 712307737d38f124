namespace FlatOut4VR.Core;

/// <summary>
/// Services a headless run asks for, with the command line's answers.
/// </summary>
internal sealed class HeadlessUi(Action<string> print, bool yes) : IUi
{
    private string? lastLights;

    public void Status(string line) => print("STATUS: " + line);
    public void Progress(int percent) { }
    /// <summary>
    /// The answer follows --yes: every question gets the yes answer with it and the no answer
    /// without, and the line shows which.
    /// </summary>
    public bool Ask(string message, string y, string n) { print($"ASK: {message} -> " + (yes ? y : n)); return yes; }
    public void Tell(string message) => print($"TELL: {message}");
    // No window means no file dialog; the run says there is no file and moves on.
    public string? ChooseFile(string title, string what) { print($"CHOOSE-FILE: {what} -> (none)"); return null; }

    public void Lights(string? program, bool? running, bool? vr, bool? mc)
    {
        // Only a change of the lights is printed.
        var s = (program is null ? "" : $"{program} {On(running)}, ")
            + $"game {On(vr)}, motion compensation {On(mc)}";
        if (s != lastLights) { print("LIGHTS: " + s); lastLights = s; }
    }

    /// <summary>
    /// Unknown prints "?" so it is never read as off.
    /// </summary>
    private static string On(bool? b) => b == true ? "on" : b == false ? "off" : "?";

    /// <summary>
    /// A headless run cannot be cancelled.
    /// </summary>
    public bool Cancelled => false;
}
