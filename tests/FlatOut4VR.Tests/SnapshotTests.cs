namespace FlatOut4VR.Tests;

/// <summary>--snapshot-screens draws every page the sample PC reaches, and changes nothing on it (needs an X display: xvfb-run).</summary>
public sealed class SnapshotTests
{
    [Fact]
    public void ItDrawsOnePngPerPageBeforeAndAfterAnInstall()
    {
        using var pc = Pc.Sample();
        var shots = Path.Combine(pc.Dir, "shots");
        var before = pc.Tree();

        var r = pc.RunExe("--snapshot", shots, "--snapshot-screens");

        Assert.True(r.Code == 0, r.Out);
        Assert.Equal(["check.png"], Pngs(shots));
        Assert.Equal(before, pc.Tree());

        var install = pc.Run("--yes", "--net-dir", pc.NetDir);
        Assert.True(install.Code == 0, install.Out);
        Directory.Delete(shots, true);
        var installed = pc.Tree();

        r = pc.RunExe("--snapshot", shots, "--snapshot-screens");

        Assert.True(r.Code == 0, r.Out);
        Assert.Equal(["check.png", "play.png", "ports.png", "uninstall.png"], Pngs(shots));
        Assert.Equal(installed, pc.Tree());
    }

    private static string[] Pngs(string dir)
    {
        var files = Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        // Each is a PNG with a picture in it, not an empty file.
        foreach (var f in files) Assert.True(File.ReadAllBytes(f) is [0x89, (byte)'P', (byte)'N', (byte)'G', ..] b && b.Length > 2000, f);
        return files.Select(f => Path.GetFileName(f)!).ToArray();
    }
}
