using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

internal sealed class Uninstaller(IHost host, Paths paths, Log log, Payload payload)
{
    public string? DeleteAtExit, DeleteAtExitFolder, DeleteAtExitParent;
    public List<string> Blockers(Facts f, State st) => throw new NotImplementedException();
    public List<string> Describe(State st) => throw new NotImplementedException();
    public RunResult Run(State st, Facts f, IUi? ui) => throw new NotImplementedException();
}
