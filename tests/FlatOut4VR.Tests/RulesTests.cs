/*
 * Checks the rules the jobs rest on through their public entry points. App.Decide picks a Job from
 * parsed Options and a recorded State. MotionPorts parses, checks and applies port choices.
 * Options.Parse turns down command lines it cannot run, returning null. Each case that needs a
 * machine builds one with Pc.Sample and disposes it at the end of the test.
 */
using FlatOut4VR.Core;
using FlatOut4VR.Host;

namespace FlatOut4VR.Tests;

/// <summary>The rules the jobs rest on: which job a run takes, the ports, the command line.</summary>
public class RulesTests
{
    [Fact]
    public void DecideTakesUninstallFirstThenTheNewerRefusalThenTheSwitches()
    {
        using var pc = Pc.Sample();
        // Parses the given switches behind a --root that points at the sample PC. It builds a
        // State only when a version is given, so a null version stands for a PC with no record. It
        // then asks App.Decide for the job.
        Job Decide(string? version, bool incomplete, params string[] args)
        {
            var opt = Options.Parse(["--root", pc.Root, .. args], out _)!;
            var st = version is null ? null : new State { BundleVersion = version, UninstallIncomplete = incomplete };
            return new App(new SandboxHost(pc.Root, null), opt).Decide(st);
        }
        // A recorded 9.0.0 still uninstalls when --uninstall is given. An unfinished uninstall in
        // the record forces Uninstall even over --play.
        Assert.Equal(Job.Uninstall, Decide("9.0.0", false, "--uninstall"));
        Assert.Equal(Job.Uninstall, Decide("1.0.0", true, "--play"));
        // The same 9.0.0 record refuses --select, while a 0.9.0 record lets it through, so the
        // refusal comes after uninstall and before the switches.
        Assert.Equal(Job.RefuseNewer, Decide("9.0.0", false, "--select", "srs"));
        Assert.Equal(Job.Select, Decide("0.9.0", false, "--select", "srs"));
        Assert.Equal(Job.Ports, Decide("1.0.0", false, "--ports", "standard"));
        Assert.Equal(Job.Play, Decide("0.9.0", false, "--play"));
        // The switch is adjusted to the record. With no record, --repair becomes Install; with
        // 0.9.0 it becomes Update; with 1.0.0, --install becomes Repair.
        Assert.Equal(Job.Install, Decide(null, false, "--repair"));
        Assert.Equal(Job.Update, Decide("0.9.0", false, "--repair"));
        Assert.Equal(Job.Repair, Decide("1.0.0", false, "--install"));
        // With no switch at all, the record alone decides: Install, Update or Play.
        Assert.Equal(Job.Install, Decide(null, false));
        Assert.Equal(Job.Update, Decide("0.9.0", false));
        Assert.Equal(Job.Play, Decide("1.0.0", false));
    }

    [Fact]
    public void PortsParseChangeOnlyWhatIsNamedAndRefuseWhatCannotBeUsed()
    {
        var custom = new MotionPorts { SimRacingStudio = 40000, LinkSimHub = 40001 };
        // Only the named port changes: simhub=41000 keeps SimRacingStudio at 40000 from the ports
        // passed in.
        var p = MotionPorts.Parse("simhub=41000", custom, out var error);
        Assert.Null(error);
        Assert.Equal((40000, 41000), (p!.SimRacingStudio, p.LinkSimHub));
        Assert.True(MotionPorts.Parse("standard", custom, out _)!.IsStandard);
        // A non-number, an unknown name and a blank text each give null and set the error.
        Assert.Null(MotionPorts.Parse("srs=abc", custom, out error));
        Assert.NotNull(error);
        Assert.Null(MotionPorts.Parse("gamelink=40000", custom, out error));
        Assert.Null(MotionPorts.Parse(" ", custom, out error));

        Assert.Null(custom.Refusal());
        // Refusal requires each port to be in 1024 to 65535 and the two ports to differ.
        Assert.Contains("1024 to 65535", new MotionPorts { SimRacingStudio = 80 }.Refusal());
        Assert.Contains("1024 to 65535", new MotionPorts { LinkSimHub = 70000 }.Refusal());
        Assert.Contains("two different ports", new MotionPorts { SimRacingStudio = 40000, LinkSimHub = 40000 }.Refusal());
        // The record's ports are used only when they can be.
        Assert.True(MotionPorts.InUse(new State { Ports = new MotionPorts { SimRacingStudio = 80 } }).IsStandard);
        // A SimHub port of 41000 adds " --simhub-port 41000" after the SimRacingStudio bridge
        // arguments.
        Assert.Equal(Bundle.BridgeArgsSrs + " --simhub-port 41000", MotionPorts.BridgeArgs(new MotionPorts { LinkSimHub = 41000 }, false));
    }

    [Fact]
    public void TheCommandLineRefusesWhatItCannotRun()
    {
        // Every one of these command lines must give null from Options.Parse.
        foreach (var args in new[]
                 {
                     new[] { "--play", "--repair", "--root", "x" },
                     new[] { "--yes" },
                     new[] { "--ports", "standard" },
                     new[] { "--root", "x", "--snapshot-screens" },
                     new[] { "--motion", "joystick" },
                     new[] { "--select", "auto" },
                     new[] { "--root" },
                     new[] { "--fast" },
                 })
            Assert.Null(Options.Parse(args, out _));
        using var pc = Pc.Sample();
        // Through the real executable, two job switches end with exit code 91 and a "Choose one
        // of" message.
        var r = pc.RunExe("--install", "--uninstall");
        Assert.Equal(91, r.Code);
        Assert.Contains("Choose one of", r.Out);
    }
}
