using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FlatOut4VR.Core;
using FlatOut4VR.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlatOut4VR.Tests;

/// <summary>
/// A copy of the sample PC (stubs/pc) in a temporary folder, as the README's copy step makes it, and
/// the program run on it the way Program.cs runs a --root run.
/// </summary>
internal sealed class Pc : IDisposable
{
    public readonly string Dir, Root, NetDir;

    private Pc(string dir) { Dir = dir; Root = Path.Combine(dir, "pc"); NetDir = Path.Combine(dir, "net"); }

    private static string Repo => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Source())!, "..", ".."));
    private static string Source([CallerFilePath] string path = "") => path;

    public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Bundle.ExeName);

    public static Pc Sample()
    {
        var pc = new Pc(Path.Combine(Path.GetTempPath(), "fo4vr-" + Guid.NewGuid().ToString("N")[..8]));
        var from = Path.Combine(Repo, "stubs", "pc");
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(pc.Root, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        File.Delete(Path.Combine(pc.Root, "copy.sh"));
        File.Delete(Path.Combine(pc.Root, "README.md"));
        var setup = Path.Combine(Repo, "stubs", "oxrmc-setup", "bin", "Debug", "net48", Bundle.OxrmcFileName);
        Directory.CreateDirectory(pc.NetDir);
        File.Copy(setup, Path.Combine(pc.NetDir, Bundle.OxrmcFileName));
        var bytes = File.ReadAllBytes(setup);
        pc.Edit(j => j["pins"] = new JsonObject { ["oxrmc.sha256"] = Sha(bytes), ["oxrmc.size"] = bytes.Length.ToString() });
        return pc;
    }

    /// <summary>A copy on which the install ran with --yes.</summary>
    public static Pc Installed()
    {
        var pc = Sample();
        var r = pc.Run("--yes", "--net-dir", pc.NetDir);
        Assert.True(r.Code == 0, r.Out);
        return pc;
    }

    /// <summary>A headless run in this process, as Program.cs makes it for --root.</summary>
    public (int Code, string Out) Run(params string[] args)
    {
        var opt = Options.Parse(["--root", Root, .. args], out var err);
        Assert.True(opt is not null, err);
        var lines = new StringBuilder();
        void Print(string s) { lock (lines) lines.AppendLine(s); }
        var code = new App(new SandboxHost(opt!.Root!, opt.NetDir), opt).RunHeadless(new HeadlessUi(Print, opt.Yes), Print);
        return (code, lines.ToString());
    }

    /// <summary>The built program under Mono, in a process of its own.</summary>
    public (int Code, string Out) RunExe(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe, "--root", Root }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    public string PcJson => Path.Combine(Root, "pc.json");

    public void Edit(Action<JsonObject> change)
    {
        var j = JsonNode.Parse(File.ReadAllText(PcJson))!.AsObject();
        change(j);
        File.WriteAllText(PcJson, j.ToJsonString());
    }

    public string PathOf(string rel) => Path.Combine(Root, rel);

    /// <summary>Every file under the root (but pc.json) by its relative path, with its SHA-256.</summary>
    public Dictionary<string, string> Tree() =>
        Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Where(f => f != PcJson)
            .ToDictionary(f => f.Substring(Root.Length + 1), f => Sha(File.ReadAllBytes(f)));

    public static string Sha(byte[] b) { using var s = SHA256.Create(); return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}
