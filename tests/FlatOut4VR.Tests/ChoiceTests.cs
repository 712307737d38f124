/*
 * Runs the Play page's choices from the command line on an installed sample PC. It reads
 * state.json to see what was saved. Selecting a motion program, setting ports and a record from a
 * newer version are each checked for exit code, message and saved state.
 */
using System.Text.Json.Nodes;
using FlatOut4VR.Core;

namespace FlatOut4VR.Tests;

/// <summary>The Play page's choices run headless: the motion program, the ports, and a newer record.</summary>
public class ChoiceTests
{
    private static JsonObject State(Pc pc) =>
        JsonNode.Parse(File.ReadAllText(pc.PathOf("Users/pilot/AppData/Local/EVROVO/FlatOut4VR/state.json")))!.AsObject();

    [Fact]
    public void SelectSavesTheChoiceThatTheNextPlayUses()
    {
        using var pc = Pc.Installed();
        var r = pc.Run("--select", "srs");
        Assert.Equal(0, r.Code);
        Assert.Equal("srs", (string?)State(pc)["MotionProgram"]);
        Assert.Contains("motion link for Sim Racing Studio", pc.Run("--play", "--dry-run").Out);
        // Selecting the program already saved changes nothing.
        Assert.Contains("Nothing was changed", pc.Run("--select", "srs").Out);

        pc.Edit(j => j["registry"]!.AsObject().Remove("HKLM\\" + Bundle.SimHubUninstallKey));
        r = pc.Run("--select", "simhub");
        // With that program's uninstall key gone, the choice is refused with code 2 and the
        // earlier choice stays saved.
        Assert.Equal(2, r.Code);
        Assert.Contains("SimHub is not installed", r.Out);
        Assert.Equal("srs", (string?)State(pc)["MotionProgram"]);
    }

    [Fact]
    public void PortsAreSavedKeptAndPutBackToTheStandard()
    {
        using var pc = Pc.Installed();
        Assert.Contains(App.PortsSavedMessage, pc.Run("--ports", "srs=40000").Out);
        Assert.Equal(40000, (int)State(pc)["Ports"]!["SimRacingStudio"]!);
        Assert.Contains(App.PortsUnchangedMessage, pc.Run("--ports", "srs=40000").Out);
        // Giving the other program the same port already used for srs is refused.
        var bad = pc.Run("--ports", "simhub=40000");
        Assert.Equal(2, bad.Code);
        Assert.Contains("two different ports", bad.Out);
        Assert.Contains(App.PortsStandardSavedMessage, pc.Run("--ports", "standard").Out);
        // standard removes the Ports entry instead of writing numbers.
        Assert.Null(State(pc)["Ports"]);
    }

    [Fact]
    public void ANewerRecordStopsEveryJobButUninstall()
    {
        using var pc = Pc.Installed();
        var file = pc.PathOf("Users/pilot/AppData/Local/EVROVO/FlatOut4VR/state.json");
        var st = State(pc);
        st["BundleVersion"] = "9.0.0";
        File.WriteAllText(file, st.ToJsonString());
        // The empty argument list is the default job; each of these exits with 8 against a 9.0.0
        // record.
        foreach (var args in new[] { new[] { "--play" }, ["--repair", "--yes"], ["--select", "srs"], ["--ports", "standard"], [] })
        {
            var r = pc.Run(args);
            Assert.Equal(8, r.Code);
            Assert.Contains("A newer version (v9.0.0) is already installed", r.Out);
        }
        // The newer record does not stop uninstall; without --yes it returns 3.
        Assert.Equal(3, pc.Run("--uninstall").Code);
    }
}
