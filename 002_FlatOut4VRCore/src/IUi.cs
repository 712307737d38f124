namespace FlatOut4VR.Core;

/// <summary>What a job asks of the person: the window's page, or the command line's answers.</summary>
internal interface IUi
{
    void Status(string line);
    void Progress(int percent);
    /// <summary>A question with a yes and a no answer; true is the yes.</summary>
    bool Ask(string message, string y, string n);
    void Tell(string message);
    /// <summary>A file the person picks; null when none.</summary>
    string? ChooseFile(string title, string what);
    /// <summary>The Play page's lights: the motion program, the game and motion compensation (null: unknown).</summary>
    void Lights(string? program, bool? running, bool? vr, bool? mc);
    /// <summary>True once the window was closed.</summary>
    bool Cancelled { get; }
}
