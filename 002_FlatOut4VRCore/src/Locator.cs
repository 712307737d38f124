using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>Finds what is on this PC, through the host only.</summary>
internal static class Locator
{
    public static Facts Gather(IHost host, Paths paths) => throw new NotImplementedException();
}
