/*
 * Puts an older GameLink plugin and the user's own desktop shortcut in place under the names the
 * install uses, snapshots the tree, then installs with --yes. Uninstall must then stop for consent
 * without --yes (code 3) and be blocked while the game runs (code 2). With --yes it must bring the
 * tree back to the snapshot, apart from the parts of the OpenXR-MotionCompensation folder that
 * stay.
 */
using System.Text.Json.Nodes;

namespace FlatOut4VR.Tests;

/// <summary>--uninstall on a PC where a GameLink plugin file and a desktop shortcut of that name were there before.</summary>
public sealed class UninstallTests
{
    private const string Install = "Users/pilot/AppData/Local/EVROVO/FlatOut4VR";

    /// <summary>
    /// The caller owns the returned Pc and must dispose it.
    /// </summary>
    private static (Pc Pc, Dictionary<string, string> Before) InstalledOverOldFiles()
    {
        var pc = Pc.Sample();
        File.WriteAllText(pc.PathOf("Program Files (x86)/Steam/steamapps/common/YawVR GameLink/Gameplugins/FlatOut4Plugin.dll"), "an older plugin");
        File.WriteAllText(pc.PathOf("Users/pilot/Desktop/FlatOut 4 VR Motion.lnk"), "the pilot's own shortcut");
        var before = pc.Tree();
        var r = pc.Run("--yes", "--net-dir", pc.NetDir);
        Assert.True(r.Code == 0, r.Out);
        return (pc, before);
    }

    [Fact]
    public void WithoutYesItShowsThePlanAndStopsAtConsent()
    {
        var (pc, _) = InstalledOverOldFiles();
        // Disposes the sample PC when the test ends.
        using var _ = pc;

        var r = pc.Run("--uninstall");

        Assert.True(r.Code == 3, r.Out);
        Assert.Contains("PLAN: Put back the FlatOut4Plugin.dll that was there before", r.Out);
        Assert.True(File.Exists(pc.PathOf(Install + "/state.json")));
    }

    [Fact]
    public void ARunningGameBlocksIt()
    {
        var (pc, _) = InstalledOverOldFiles();
        using var _ = pc;
        // Adds a windowed process named Flatout to the sample machine's process list.
        pc.Edit(j => j["processes"]!.AsArray().Add(new JsonObject { ["name"] = "Flatout", ["pid"] = 4100, ["window"] = true }));

        var r = pc.Run("--uninstall", "--yes");

        Assert.True(r.Code == 2, r.Out);
        Assert.Contains("BLOCKER: Please close FlatOut 4 VR.", r.Out);
        Assert.True(File.Exists(pc.PathOf(Install + "/state.json")));
    }

    [Fact]
    public void WithYesThePCIsAsItWasBeforeTheInstall()
    {
        var (pc, before) = InstalledOverOldFiles();
        using var _ = pc;

        // Runs the real executable, because the install folder is only removed after the process
        // has ended.
        var r = pc.RunExe("--uninstall", "--yes");

        Assert.True(r.Code == 0, r.Out);
        Assert.Contains("FlatOut 4 VR + Motion was removed", r.Out);
        Assert.Contains("Windows Settings > Apps", r.Out);
        // The install folder goes once the process has ended.
        for (var i = 0; i < 100 && Directory.Exists(pc.PathOf(Install)); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(pc.PathOf("Users/pilot/AppData/Local/EVROVO")));
        // OpenXR-MotionCompensation stays; the game's own file in its folder does not.
        var after = pc.Tree().Where(kv => !kv.Key.Contains("OpenXR-MotionCompensation") || kv.Key.EndsWith("FlatOut 4 VR.ini"));
        Assert.Equal(before, after.ToDictionary(kv => kv.Key, kv => kv.Value));
    }
}
