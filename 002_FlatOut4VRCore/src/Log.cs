using System.Text;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>The run's log: every line with its time, written to the install folder's logs at the end.</summary>
internal sealed class Log(IHost host, Action<string>? echo)
{
    private readonly List<string> lines = new();

    /// <summary>Also write the log here (--log).</summary>
    public string? ExtraFile;

    public void Write(string line)
    {
        lock (lines) lines.Add(host.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + line);
        echo?.Invoke(line);
    }

    /// <summary>
    /// Writes the lines to a file named for the time and the mode. The logs folder is used only
    /// where the install folder is, so a run that changed nothing leaves nothing behind.
    /// </summary>
    public void Flush(Paths paths, string mode)
    {
        byte[] text;
        lock (lines) text = Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines) + Environment.NewLine);
        try
        {
            if (host.DirExists(paths.Install))
            {
                if (!host.DirExists(paths.Logs)) host.CreateDir(paths.Logs);
                host.WriteAllBytesDurable(Path.Combine(paths.Logs,
                    host.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + mode + ".log"), text);
            }
            // The caller's own file, written where asked (outside a sandbox's root too).
            if (ExtraFile is not null) File.WriteAllBytes(Path.GetFullPath(ExtraFile), text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { echo?.Invoke("the log could not be written: " + e.Message); }
    }
}
