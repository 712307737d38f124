using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

internal sealed class Downloader(IHost host, Paths paths, Log log)
{
    public bool Matches(DownloadItem item, string path) => throw new NotImplementedException();
    public string Fetch(DownloadItem item, IUi? ui) => throw new NotImplementedException();
    public string Adopt(DownloadItem item, string file) => throw new NotImplementedException();
}

/// <summary>A download that did not arrive.</summary>
internal sealed class DownloadFailedException(string message, Exception? inner = null) : Exception(message, inner) { }
