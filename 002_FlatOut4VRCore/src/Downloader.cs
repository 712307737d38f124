using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// Gets a pinned file into the install folder's downloads: the copy already there when it matches,
/// else a fresh download, which is checked before anything may use it.
/// </summary>
internal sealed class Downloader(IHost host, Paths paths, Log log)
{
    /// <summary>The file at path has the pinned size and SHA-256.</summary>
    public bool Matches(DownloadItem item, string path)
    {
        if (!host.FileExists(path)) return false;
        using (var s = host.OpenRead(path))
            if (s.Length != item.Size) return false;
        return string.Equals(Hash.Sha256File(host, path), item.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public string Fetch(DownloadItem item, IUi? ui)
    {
        var dest = Path.Combine(paths.Downloads, item.FileName!);
        if (Matches(item, dest)) { log.Write($"{item.Name}: the copy in {paths.Downloads} matches its pin"); return dest; }
        if (!host.DirExists(paths.Downloads)) host.CreateDir(paths.Downloads);
        ui?.Status($"Downloading {item.Name}...");
        try { host.Download(item.Url!, dest, ui is null ? null : ui.Progress); }
        catch (Exception e) when (e is not GuardViolation)
        {
            // A part of the file is no use to the next try.
            try { if (host.FileExists(dest)) host.DeleteFile(dest); } catch (GuardViolation) { throw; } catch { }
            log.Write($"{item.Name} download failed: {e.Message}");
            throw new DownloadFailedException($"{item.Name} could not be downloaded ({e.Message.TrimEnd('.')}). " +
                                              "Check the internet connection, then run this again.", e);
        }
        if (!Matches(item, dest))
        {
            log.Write($"{item.Name} downloaded to {dest} does not match its pin; deleted");
            host.DeleteFile(dest);
            throw new HashMismatchException(item.Name!);
        }
        log.Write($"{item.Name} downloaded to {dest} (sha256 {Hash.Short(item.Sha256)})");
        return dest;
    }

    /// <summary>A file the person chose, used only when it is the pinned one.</summary>
    public string Adopt(DownloadItem item, string file)
    {
        if (!Matches(item, file)) throw new HashMismatchException(item.Name!);
        log.Write($"{item.Name}: using {file}, which matches its pin");
        return file;
    }
}

/// <summary>A download that did not arrive.</summary>
internal sealed class DownloadFailedException(string message, Exception? inner = null) : Exception(message, inner) { }
