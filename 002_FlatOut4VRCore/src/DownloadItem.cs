namespace FlatOut4VR.Core;

/// <summary>One file the program can download, and what it must match.</summary>
internal sealed class DownloadItem
{
    /// <summary>
    /// Every field may be empty, since the item is filled field by field with no constructor.
    /// </summary>
    public string? Name;
    public string? Url;
    public string? FileName;      // what gets saved
    public string? Sha256;
    public string? Sha512;
    public long Size;
}

/// <summary>A downloaded file that is not the one this program is pinned to.</summary>
internal sealed class HashMismatchException(string what) : Exception($"The {what} file we downloaded is not the one we tested; it may have been changed or replaced. Nothing was installed. Please look for a newer version of this package.") { }
