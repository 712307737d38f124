/*
 * Runs the program in dry-run mode on sample PCs and reads both its CHECK rows and the
 * machine-readable PLANJSON line. One test covers the untouched sample, where every row is OK but
 * the last is Needed. A theory breaks one piece at a time and checks the row and plan fields that
 * change. The last test moves the game into a second Steam library that only libraryfolders.vdf
 * points to.
 */
using System.Text.Json.Nodes;
using FlatOut4VR.Core;

namespace FlatOut4VR.Tests;

/// <summary>The checks of Install/Update/Repair, as Locator finds the PC.</summary>
public class ChecksTests
{
    private const string Acf = "Program Files (x86)/Steam/steamapps/appmanifest_" + Bundle.GameLinkAppId + ".acf";
    private const string GameAcf = "Program Files (x86)/Steam/steamapps/appmanifest_" + Bundle.GameAppId + ".acf";
    private const string Plugin = "gamelink/Gameplugins/FlatOut4Plugin.dll";

    private static (string Out, JsonObject Plan) DryRun(Pc pc)
    {
        // Runs --dry-run and parses the text after the single PLANJSON prefix; Single fails the
        // test if that line is missing or repeated.
        var r = pc.Run("--dry-run");
        var line = r.Out.Split('\n').Single(l => l.StartsWith("PLANJSON: "));
        var plan = JsonNode.Parse(line["PLANJSON: ".Length..])!.AsObject();
        // a blocked plan is what exit code 2 says
        Assert.True(r.Code == ((bool)plan["blocked"]! ? 2 : 0), r.Out);
        return (r.Out, plan);
    }

    /// <summary>
    /// True when the plan's files list has an entry whose rel is the plugin path under gamelink.
    /// </summary>
    private static bool HasPlugin(JsonObject plan) => plan["files"]!.AsArray().Any(f => (string?)f!["rel"] == Plugin);

    [Fact]
    public void ADryRunGivesEachRowItsStatusAndChangesNothing()
    {
        using var pc = Pc.Sample();
        var before = pc.Tree();
        var (output, plan) = DryRun(pc);
        Assert.Contains("PLAN: ", output);
        Assert.Contains("LICENSE: ", output);
        // Comparing the file tree before and after proves the dry run wrote nothing.
        Assert.Equal(before, pc.Tree());
        foreach (var row in new[]
                 {
                     "Steam: OK - " + pc.PathOf("Program Files (x86)/Steam"),
                     "FlatOut 4: Total Insanity VR: OK - " + pc.PathOf("Program Files (x86)/Steam/steamapps/common/Project Fox"),
                     "YawVR GameLink: OK - ", "GameLink beta branch: OK - ",
                     "SimHub: OK - found (version 9.6.6)", "Sim Racing Studio: OK - found (version 2.30.0)",
                     "VR runtime: OK - SteamVR", "OpenXR-MotionCompensation: Needed - will be installed",
                 })
            Assert.Contains("CHECK: " + row, output);
        Assert.False((bool)plan["blocked"]!);
        // NeedOxrmc matches the last row reporting Needed.
        Assert.True((bool)plan["NeedOxrmc"]!);
        Assert.True(HasPlugin(plan));
    }

    [Theory]
    [InlineData("no steam")]
    [InlineData("off beta")]
    [InlineData("game downloading")]
    [InlineData("oxrmc off by env")]
    public void OnePieceChangedChangesItsRowAndThePlan(string piece)
    {
        using var pc = Pc.Sample();
        switch (piece)
        {
            // With the Steam registry key gone, Steam itself is not found.
            case "no steam": pc.Edit(j => j["registry"]!.AsObject().Remove(@"HKCU\Software\Valve\Steam")); break;
            // Blanking the quoted beta value takes GameLink off the beta branch.
            case "off beta": File.WriteAllText(pc.PathOf(Acf), File.ReadAllText(pc.PathOf(Acf)).Replace("\"beta\"", "\"\"")); break;
            // Swapping the quoted 4 for 1026 in the game's manifest makes the check report the
            // game as not installed.
            case "game downloading": File.WriteAllText(pc.PathOf(GameAcf), File.ReadAllText(pc.PathOf(GameAcf)).Replace("\"4\"", "\"1026\"")); break;
            default: pc.Edit(j => j["env"]![Bundle.OxrmcDisableEnv] = "1"); break;
        }
        var (output, plan) = DryRun(pc);
        switch (piece)
        {
            case "no steam":
                Assert.Contains("CHECK: Steam: Action needed", output);
                Assert.Contains("CHECK: FlatOut 4: Total Insanity VR: Action needed", output);
                Assert.Contains("CHECK: YawVR GameLink: Note - not found", output);
                // Without Steam neither the game nor GameLink is found, so the plan is blocked and
                // carries no plugin.
                Assert.True((bool)plan["blocked"]!);
                Assert.False(HasPlugin(plan));
                break;
            case "off beta":
                Assert.Contains("CHECK: GameLink beta branch: Note", output);
                Assert.False((bool)plan["blocked"]!);
                // Off the beta branch GameLink is only a note: the plan is not blocked, but it
                // leaves out the GameLink pieces, plugin included.
                Assert.False((bool)plan["gameLinkPieces"]!);
                Assert.False(HasPlugin(plan));
                break;
            case "game downloading":
                Assert.Contains("CHECK: FlatOut 4: Total Insanity VR: Action needed - Not installed in Steam.", output);
                Assert.True((bool)plan["blocked"]!);
                break;
            default:
                Assert.Contains("CHECK: OpenXR-MotionCompensation: Action needed - It is switched off by the Windows setting", output);
                // With the environment setting switched on, the plan is blocked and no longer asks
                // for the install.
                Assert.True((bool)plan["blocked"]!);
                Assert.False((bool)plan["NeedOxrmc"]!);
                break;
        }
    }

    [Fact]
    public void AGameInAnotherLibraryIsFoundThroughLibraryfoldersVdf()
    {
        // Steam writes the library paths with escaped backslashes; the game's manifest and folder sit there alone.
        using var pc = Pc.Sample();
        var steamApps = pc.PathOf("Program Files (x86)/Steam/steamapps");
        var lib = pc.PathOf("SteamLibrary");
        Directory.CreateDirectory(Path.Combine(lib, "steamapps", "common"));
        var acf = "appmanifest_" + Bundle.GameAppId + ".acf";
        File.Move(Path.Combine(steamApps, acf), Path.Combine(lib, "steamapps", acf));
        Directory.Move(Path.Combine(steamApps, "common", "Project Fox"), Path.Combine(lib, "steamapps", "common", "Project Fox"));
        var vdf = Path.Combine(steamApps, "libraryfolders.vdf");
        var text = File.ReadAllText(vdf);
        // The new library entry goes before the file's last closing brace, so it sits inside the
        // outer block.
        File.WriteAllText(vdf, text.Insert(text.LastIndexOf('}'), "\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib.Replace(Path.DirectorySeparatorChar.ToString(), "\\\\") + "\"\n\t}\n"));

        var (output, plan) = DryRun(pc);
        Assert.Contains("CHECK: FlatOut 4: Total Insanity VR: OK - " + Path.Combine(lib, "steamapps", "common", "Project Fox"), output);
        // The game folder found in the second library must hold the game's executable.
        Assert.DoesNotContain("has no Flatout.exe", output);
        Assert.False((bool)plan["blocked"]!);
    }
}
