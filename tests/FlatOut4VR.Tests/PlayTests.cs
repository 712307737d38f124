using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FlatOut4VR.Core;

namespace FlatOut4VR.Tests;

/// <summary>
/// Play on an installed copy: Steam's stand-in starts the game in pc.json, and taking it out of
/// pc.json closes it. With Sim Racing Studio chosen the built bridge really runs.
/// </summary>
public class PlayTests
{
    private const int GamePort = 20777;

    [Fact]
    public void TheLinkCarriesTheGameToSimRacingStudioAndClosesWithIt()
    {
        using var pc = Installed("srs");
        pc.Edit(j => Procs(j).Add(Proc(Bundle.SrsProcess, 5000, Bundle.SrsApiPort)));
        pc.Edit(j => Procs(j).Add(Proc(Bundle.SimHubProcess, 5010, null)));
        using var srs = new UdpClient(new IPEndPoint(IPAddress.Loopback, Bundle.SrsApiPort));
        var packet = "{\"speed\":42.5,\"rpm\":6100}";
        var r = Play(pc, () =>
        {
            using var game = new UdpClient();
            // Five seconds of telemetry, so the watch (every 2 s) sees it flowing.
            for (var i = 0; i < 50; i++) { game.Send(Encoding.UTF8.GetBytes(packet), packet.Length, "127.0.0.1", GamePort); Thread.Sleep(100); }
        });
        Assert.True(r.Code == 0, r.Out);
        Assert.True(srs.Available > 0, "nothing reached the Sim Racing Studio port\n" + r.Out);
        var from = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal(packet, Encoding.UTF8.GetString(srs.Receive(ref from)));
        Assert.Contains(Player.ClosedMessage(Motion.SimHub, Motion.Srs, false), r.Out);
        Assert.Contains("LIGHTS: Sim Racing Studio on, game on", r.Out);
        Assert.Contains("The motion link eased your rig to rest and closed.", r.Out);
        Assert.False(Running(pc, Bundle.SimHubProcess));
    }

    [Fact]
    public void ALinkThatEndsMidGameNoLongerLightsTheProgram()
    {
        using var pc = Installed("srs");
        pc.Edit(j => Procs(j).Add(Proc(Bundle.SrsProcess, 5000, Bundle.SrsApiPort)));
        var r = Play(pc, () =>
        {
            using var game = new UdpClient();
            for (var i = 0; i < 40; i++) { game.Send(Encoding.UTF8.GetBytes("{}"), 2, "127.0.0.1", GamePort); Thread.Sleep(100); }
            // Killed, so it never says the game closed; the next watch sees it gone.
            Process.Start("pkill", "-9 -f " + Bundle.BridgeProcess)!.WaitForExit();
            Thread.Sleep(3000);
        });
        Assert.True(r.Code == 0, r.Out);
        var on = r.Out.IndexOf("LIGHTS: Sim Racing Studio on, game on", StringComparison.Ordinal);
        Assert.True(on >= 0 && r.Out.IndexOf("LIGHTS: Sim Racing Studio off, game on", on, StringComparison.Ordinal) > on, r.Out);
    }

    [Fact]
    public void WithNoTelemetryTheIdleLinkIsEndedWhenTheGameCloses()
    {
        using var pc = Installed("srs");
        var r = Play(pc, () => Thread.Sleep(1000));
        Assert.True(r.Code == 0, r.Out);
        Assert.Contains("LIGHTS: Sim Racing Studio off, game on", r.Out);
        Assert.DoesNotContain("eased", r.Out);
        // The game's port is free again: no bridge is left waiting for a game.
        new UdpClient(new IPEndPoint(IPAddress.Loopback, GamePort)).Close();
    }

    [Fact]
    public void GameLinkAndTheGameAreStartedAndAChangedPluginStopsPlay()
    {
        using var pc = Installed("gamelink");
        var r = Play(pc, () => { });
        Assert.True(r.Code == 0, r.Out);
        Assert.Contains("Game closed. GameLink is still running; it parks your chair.", r.Out);
        Assert.True(Running(pc, Bundle.GameLinkProcess));

        var plugin = Directory.GetFiles(pc.PathOf("Program Files (x86)/Steam/steamapps/common/YawVR GameLink"), "FlatOut4Plugin.dll", SearchOption.AllDirectories).Single();
        File.AppendAllText(plugin, "x");
        r = pc.Run("--play", "--yes");
        Assert.Equal(2, r.Code);
        Assert.Contains("Press Repair.", r.Out);
        Assert.False(Running(pc, Bundle.GameProcess));
    }

    private static Pc Installed(string motion)
    {
        var pc = Pc.Installed();
        Assert.Equal(0, pc.Run("--select", motion).Code);
        return pc;
    }

    // Plays until the game is up, runs `during`, then closes the game and waits for Play to end.
    private static (int Code, string Out) Play(Pc pc, Action during)
    {
        var play = Task.Run(() => pc.Run("--play", "--yes"));
        var until = DateTime.Now.AddSeconds(60);
        while (!Running(pc, Bundle.GameProcess))
        {
            if (play.IsCompleted) Assert.Fail("Play ended before the game ran:\n" + play.Result.Out);
            Assert.True(DateTime.Now < until, "the game did not start");
            Thread.Sleep(200);
        }
        during();
        pc.Edit(j => { foreach (var p in Procs(j).Where(p => (string?)p!["name"] == Bundle.GameProcess).ToList()) Procs(j).Remove(p); });
        Assert.True(play.Wait(TimeSpan.FromSeconds(60)), "Play went on after the game closed");
        return play.Result;
    }

    private static JsonArray Procs(JsonObject pc) => pc["processes"]!.AsArray();

    private static JsonObject Proc(string name, int pid, int? udp) => new()
    {
        ["name"] = name, ["pid"] = pid, ["window"] = true,
        ["udp"] = udp is { } u ? new JsonArray(u) : new JsonArray(),
    };

    // The program writes pc.json while Play runs: a read that meets a half-written file counts as no.
    private static bool Running(Pc pc, string name)
    {
        try { return Procs(JsonNode.Parse(File.ReadAllText(pc.PcJson))!.AsObject()).Any(p => (string?)p!["name"] == name); }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { return false; }
    }
}
