using FlatOut4VR.Core;
using FlatOut4VR.Host;

namespace FlatOut4VR.Ui;

internal static class Snapshots
{
    public static int Render(IHost host, Options opt) => throw new NotImplementedException();
}
