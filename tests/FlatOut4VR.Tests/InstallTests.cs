/*
 * Runs the install, repair and update jobs on copies of the sample PC, then inspects the result
 * through a SandboxHost rooted at that copy. Success is checked by hashing every placed file
 * against the embedded payload, reading shortcut targets and loading the saved State. Refusals are
 * checked by exit code, message and an unchanged file tree.
 */
using System.Text.Json.Nodes;
using FlatOut4VR.Core;
using FlatOut4VR.Host;

namespace FlatOut4VR.Tests;

/// <summary>Install, dry run, repair and update on copies of the sample PC.</summary>
public class InstallTests
{
    private const string InstallDir = "Users/pilot/AppData/Local/EVROVO/FlatOut4VR";
    private const string Plugin = "Program Files (x86)/Steam/steamapps/common/YawVR GameLink/Gameplugins/FlatOut4Plugin.dll";
    private const string Tuning = InstallDir + "/bridge/flatout4-tuning.cfg";

    [Fact]
    public void InstallPutsThePackageInPlaceAndRecordsIt()
    {
        using var pc = Pc.Sample();
        // An existing plugin at the target must be backed up before it is replaced.
        File.WriteAllText(pc.PathOf(Plugin), "an older plugin");
        // --log names the caller's own file, here outside the root.
        var log = Path.Combine(pc.Dir, "install.log");
        var r = pc.Run("--yes", "--net-dir", pc.NetDir, "--log", log);
        Assert.True(r.Code == 0, r.Out);
        Assert.EndsWith("exit code 0", File.ReadAllText(log).TrimEnd());

        var host = new SandboxHost(pc.Root, null);
        var paths = Paths.From(host);
        var facts = Locator.Gather(host, paths);
        Assert.Equal(Bundle.OxrmcVersion, facts.OxrmcVersion);   // the installer stand-in ran
        var payload = Payload.Embedded();
        foreach (var f in payload.Installable)
        {
            // The game ini entry is compared against the payload's gamelink form rather than its
            // own content.
            var content = f.Rel == Bundle.OxrmcGameIniRel ? payload.Get(State.FormRel("gamelink"))! : f;
            Assert.Equal(content.Sha256, Hash.Sha256File(host, paths.TargetFor(f.Rel, facts.GamePluginsDir, facts.GameDir!)!));
        }
        foreach (var lnk in new[] { paths.DesktopLink, paths.StartMenuLink, paths.StartMenuUninstallLink })
            Assert.Equal(paths.InstalledExe, host.ShortcutTarget(lnk));
        // The installed executable must be a byte copy of the program under test.
        Assert.Equal(Pc.Sha(File.ReadAllBytes(Pc.Exe)), Hash.Sha256File(host, paths.InstalledExe));

        var st = State.Load(host, paths)!;
        Assert.Equal(Hash.Sha256(payload.Get(Bundle.LicenseFile)!.Bytes()), st.License!.Sha256);
        var old = st.FileFor(Bundle.GameLinkPluginRel)!;
        Assert.True(old.ExistedBefore);
        Assert.Equal("an older plugin", File.ReadAllText(old.OriginalBackup!));
        // Exactly one backup set exists, and its manifest has a single entry naming the replaced
        // plugin's original path.
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(st.Backups.Single(), "manifest.json")))!.AsArray();
        Assert.Equal(pc.PathOf(Plugin), (string?)manifest.Single()!["original"]);
    }

    [Fact]
    public void EveryRefusedInstallLeavesThePcAsItWas()
    {
        using var pc = Pc.Sample();
        var before = pc.Tree();
        var r = pc.Run("--net-dir", pc.NetDir);
        // Without --yes the job stops at 3, without --net-dir at 4, and with an installer whose
        // hash differs at 5; the tree check after all three shows none of them wrote anything.
        Assert.Equal(3, r.Code);
        Assert.Contains("consent needed", r.Out);
        Assert.Equal(4, pc.Run("--yes").Code);
        var other = Path.Combine(pc.Dir, "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, Bundle.OxrmcFileName), "not the pinned installer");
        r = pc.Run("--yes", "--net-dir", other);
        Assert.Equal(5, r.Code);
        Assert.Contains("not the one we tested", r.Out);
        Assert.Equal(before, pc.Tree());
    }

    [Fact]
    public void RepairPutsBackThePackageAndKeepsTheTuningUntilReset()
    {
        using var pc = Pc.Installed();
        File.WriteAllText(pc.PathOf(Plugin), "changed");
        // A hand-edited tuning file must survive a plain repair.
        File.WriteAllText(pc.PathOf(Tuning), "surge_ms = 50");
        var r = pc.Run("--repair", "--yes");
        Assert.True(r.Code == 0, r.Out);
        Assert.Contains("Keep your own changes to flatout4-tuning.cfg", r.Out);
        Assert.Equal(Payload.Embedded().Get(Bundle.GameLinkPluginRel)!.Sha256, Pc.Sha(File.ReadAllBytes(pc.PathOf(Plugin))));
        Assert.Equal("surge_ms = 50", File.ReadAllText(pc.PathOf(Tuning)));

        // --reset-tuned puts the payload's tuning file back.
        Assert.Equal(0, pc.Run("--repair", "--yes", "--reset-tuned").Code);
        Assert.Equal(Payload.Embedded().Get(Bundle.BridgeTuningRel)!.Sha256, Pc.Sha(File.ReadAllBytes(pc.PathOf(Tuning))));
        // With everything in place, a repair without --yes only reports that nothing was changed.
        Assert.Contains("Everything is already in place. Nothing was changed.", pc.Run("--repair").Out);
    }

    [Fact]
    public void AnOlderRecordUpdates()
    {
        using var pc = Pc.Installed();
        var file = pc.PathOf(InstallDir + "/state.json");
        var st = JsonNode.Parse(File.ReadAllText(file))!;
        st["BundleVersion"] = "0.9.0";
        File.WriteAllText(file, st.ToJsonString());
        // A 0.9.0 record turns the default job into an update that rewrites BundleVersion.
        var r = pc.Run("--yes");
        Assert.Contains("job: update", r.Out);
        Assert.Contains("MESSAGE: Updated to v1.0.0.", r.Out);
        Assert.Equal("1.0.0", (string?)JsonNode.Parse(File.ReadAllText(file))!["BundleVersion"]);
    }

    [Fact]
    public void AFileWindowsWillNotLetBeChangedStopsTheInstallAndStaysAsItWas()
    {
        using var pc = Pc.Sample();
        var ini = pc.PathOf("Users/pilot/AppData/Local/OpenXR-MotionCompensation/FlatOut 4 VR.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllText(ini, "[startup]\n");
        // A read-only ini makes the write fail, which must end the install with code 6.
        File.SetAttributes(ini, FileAttributes.ReadOnly);

        var r = pc.Run("--yes", "--net-dir", pc.NetDir);

        Assert.True(r.Code == 6, r.Out);
        Assert.Contains("if the file is set to read-only, clear that", r.Out);
        Assert.Equal("[startup]\n", File.ReadAllText(ini));
        // No temporary sibling file may be left beside the untouched ini.
        Assert.False(File.Exists(ini + ".evrovo-tmp"));
    }
}
