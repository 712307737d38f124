using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// A file we may install: its destination-relative path, the hash we expect, and a byte source that
/// reads the content when asked.
/// </summary>
internal sealed class PayloadFile
{
    public string Rel = null!;      // uses '/'
    public string Sha256 = null!;   // hex, lowercase
    public long Size;
    internal Func<byte[]> Load = null!;   // reads the file's content
    public byte[] Bytes() => Load();
}

/// <summary>
/// The list of files inside the setup EXE (embedded) or inside a payload directory on disk,
/// as listed in payload.lock.
/// </summary>
internal sealed class Payload
{
    public Version Version { get; private set; } = null!;
    public IReadOnlyList<PayloadFile> Files => files;
    public string Source { get; private set; } = null!;

    /// <summary>Version stamped on the EXE, reduced to major.minor.build.</summary>
    public static Version ExeVersion
    {
        get
        {
            var v = typeof(Payload).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // Build is -1 when the version has only two parts. Clamping turns 2.3 into 2.3.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>Payload carried inside the EXE as embedded resources (name = rel path, '/' and '\\' both fine).</summary>
    public static Payload Embedded()
    {
        var asm = typeof(Payload).Assembly;
        var p = new Payload { Version = ExeVersion, Source = "embedded" };
        var lockBytes = ReadResource(asm, "payload.lock") ?? throw new InvalidDataException("This file is damaged (no payload.lock inside).");
        // Keys drop "payload/" and turn '\\' into '/'. Two names that normalise alike make
        // ToDictionary throw.
        var res = asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("payload/", StringComparison.Ordinal))
            .ToDictionary(n => n.Substring("payload/".Length).Replace('\\', '/'), n => n, StringComparer.Ordinal);
        foreach (var (rel, hash, size) in ParseLock(System.Text.Encoding.ASCII.GetString(lockBytes)))
        {
            // Every lock entry needs a resource. Resources missing from the lock are ignored.
            if (!res.TryGetValue(rel, out var resourceName))
                throw new InvalidDataException($"This file is damaged ({rel} is missing inside).");
            // Content is read only when Bytes() is called.
            p.files.Add(new PayloadFile { Rel = rel, Sha256 = hash, Size = size, Load = () => ReadResource(asm, resourceName)! });
        }
        return p;
    }

    /// <summary>Payload read off the disk from the directory it lies in.</summary>
    public static Payload FromDir(IHost host, string dir)
    {
        var p = new Payload { Source = dir };
        var doc = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(host.ReadAllBytes(Path.Combine(dir, "bundle.json"))))!;
        // A missing "version" key or an unparsable value throws.
        p.Version = Version.Parse(doc["version"]!.GetValue<string>());
        foreach (var (rel, hash, size) in ParseLock(System.Text.Encoding.ASCII.GetString(host.ReadAllBytes(Path.Combine(dir, "payload.lock")))))
        {
            var full = Path.Combine(dir, "payload", rel.Replace('/', Path.DirectorySeparatorChar));
            p.files.Add(new PayloadFile { Rel = rel, Sha256 = hash, Size = size, Load = () => host.FileExists(full) ? host.ReadAllBytes(full) : null! });
        }
        return p;
    }

    private static IEnumerable<(string rel, string sha256, long size)> ParseLock(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            // Trimming '\r' lets CRLF lock files parse.
            var line = raw.Trim(new[] { '\r', ' ' });
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // The limit of 3 keeps double spaces inside rel. "ab12  345  docs/a.txt" gives hash
            // "ab12", size 345 and rel "docs/a.txt".
            var m = line.Split(new[] { "  " }, 3, StringSplitOptions.None);   // "sha256  size  rel"
            if (m.Length != 3) throw new InvalidDataException("payload.lock line not understood: " + line);
            // Lowercasing lets Verify use plain string equality. A non-numeric size throws, but
            // only while the caller enumerates.
            yield return (m[2], m[0].ToLowerInvariant(), long.Parse(m[1]));
        }
    }

    private static byte[]? ReadResource(Assembly asm, string name)
    {
        using var s = asm.GetManifestResourceStream(name);
        if (s is null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Relative paths whose content does not match payload.lock; empty = all good.</summary>
    public List<string> Verify()
    {
        var bad = new List<string>();
        foreach (var f in files)
        {
            var b = f.Bytes();
            // A size mismatch skips hashing. Null content also counts as bad.
            if (b == null || b.Length != f.Size || Hash.Sha256(b) != f.Sha256) bad.Add(f.Rel);
        }
        return bad;
    }

    public PayloadFile? Get(string rel) => files.FirstOrDefault(f => f.Rel == rel);

    public static bool IsTunable(string rel) => rel == Bundle.OxrmcGameIniRel || rel == Bundle.BridgeTuningRel;

    public IEnumerable<PayloadFile> Installable // everything that lands on the disk (excludes art/ and the OXRMC's own form)
        => files.Where(f => !f.Rel.StartsWith("art/", StringComparison.Ordinal) && !Paths.IsOxrmcForm(f.Rel));

    private readonly List<PayloadFile> files = new();
}
