/*
 * Builds a Facts snapshot of this PC through the host's registry, file, folder and process calls.
 * Gather fills the facts in fixed sections: Steam libraries, the game and GameLink apps, GameLink
 * settings, SimHub, SRS, OpenXR and its motion compensation layer, running processes, .NET 8 and
 * elevation. Small parsers support it: a reader for Valve KeyValues text (.vdf and .acf), a
 * lenient JSON loader with a depth-first property search, and a one-key INI lookup. Missing or
 * unparsable inputs leave facts null or false, but exceptions from the host's read calls are not
 * caught here.
 */
using System.Text;
using System.Text.Json;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>Finds what is on this PC, through the host only.</summary>
internal static class Locator
{
    public static Facts Gather(IHost host, Paths paths)
    {
        var f = new Facts();

        // Steam and its libraries: its own folder and the ones libraryfolders.vdf names.
        f.SteamPath = Norm(host.RegistryValue("HKCU", @"Software\Valve\Steam", "SteamPath") as string) is { } steam && host.DirExists(steam) ? steam : null;
        // The Steam folder itself is the first library, so FindApp searches it first. An unset or
        // missing Steam folder leaves the list empty, and then no app is found.
        var libs = new List<string>();
        if (f.SteamPath is not null)
        {
            libs.Add(f.SteamPath);
            var vdf = Path.Combine(f.SteamPath, "steamapps", "libraryfolders.vdf");
            // Root takes the outer block. Its numbered keys are the libraries, and after Norm any
            // duplicates are dropped ignoring case.
            if (host.FileExists(vdf) && Root(Vdf(Text(host, vdf))) is { } folders)
                foreach (var kv in folders)
                    // numbered entries only: either a block with "path" or, in older files, the path itself
                    if (int.TryParse(kv.Key, out _) && Norm(kv.Value as string ?? Get(kv.Value, "path") as string) is { } lib &&
                        !libs.Contains(lib, StringComparer.OrdinalIgnoreCase))
                        libs.Add(lib);
        }

        // An app is installed when it has a fully installed manifest. GameExeFound checks the exe
        // separately, so an installed folder may still lack it.
        var (gameDir, game) = FindApp(host, libs, Bundle.GameAppId);
        f.GameInstalled = gameDir is not null;
        f.GameDir = gameDir;
        f.GameExeFound = gameDir is not null && host.FileExists(Path.Combine(gameDir, Bundle.GameExe));
        // buildid comes from the same manifest and is null when the game is not installed.
        f.GameBuildId = Get(game, "buildid") as string;

        var (linkDir, link) = FindApp(host, libs, Bundle.GameLinkAppId);
        f.GameLinkFound = linkDir is not null;
        f.GameLinkDir = linkDir;
        // GameLink counts as installed only when its Gameplugins folder exists, not merely when
        // Steam lists it.
        f.GamePluginsDir = linkDir is null ? null : Path.Combine(linkDir, "Gameplugins");
        f.GameLinkInstalled = f.GamePluginsDir is not null && host.DirExists(f.GamePluginsDir);
        // BetaKey sits in the manifest's UserConfig block. When it is absent the comparison is
        // unequal, which reads as not on the beta.
        f.GameLinkOnBeta = string.Equals(Get(Get(link, "UserConfig"), "BetaKey") as string, Bundle.GameLinkBetaBranch, StringComparison.OrdinalIgnoreCase);
        f.SettingsDatExists = host.FileExists(paths.SettingsDat);
        // settings.dat is read only when it is JSON; anything else leaves both unknown
        if (f.SettingsDatExists && Json(host.ReadAllBytes(paths.SettingsDat)) is { ValueKind: JsonValueKind.Object } set)
        {
            // Find searches at any depth, so these keys may sit inside nested objects. Any
            // non-boolean value leaves the fact null.
            f.GameLinkTrackerFileOn = Bool(Find(set, n => n.Equals("MotionCompensationTrackerFile", StringComparison.OrdinalIgnoreCase)));
            f.GameLinkAutoConnect = Bool(Find(set, n => n.Equals("AutoConnect", StringComparison.OrdinalIgnoreCase)));
        }

        // SimHub: the machine-wide install, else the per-user one.
        var simHub = new[] { host.RegistryValue("HKLM", Bundle.SimHubUninstallKey, "InstallLocation"), host.RegistryValue("HKCU", Bundle.SimHubUserKey, "InstallDirectory") }
            .Select(v => Norm(v as string)).FirstOrDefault(d => d is not null && host.DirExists(d));
        // simHub is the first of the two registry locations that both normalises and exists as a
        // folder. The version always comes from the machine-wide key, even when the per-user
        // folder was chosen.
        f.SimHubInstalled = simHub is not null;
        f.SimHubVersion = host.RegistryValue("HKLM", Bundle.SimHubUninstallKey, "DisplayVersion") as string;
        // The relative path is stored with backslashes, which are turned into this platform's
        // separator.
        var gameSettings = simHub is null ? null : Path.Combine(simHub, Bundle.SimHubGameSettingsRel.Replace('\\', Path.DirectorySeparatorChar));
        // Finds the SimHubDirtKey property anywhere, then inside it the first property whose name
        // ends in Port. A number or a numeric string becomes the port; anything else gives null.
        if (gameSettings is not null && host.FileExists(gameSettings) &&
            Json(host.ReadAllBytes(gameSettings)) is { } gs && Find(gs, n => n == Bundle.SimHubDirtKey) is { } dirt &&
            Find(dirt, n => n.EndsWith("Port", StringComparison.OrdinalIgnoreCase)) is { } port)
            f.SimHubDirtPort = port.ValueKind == JsonValueKind.Number && port.TryGetInt32(out var n) ? n
                : port.ValueKind == JsonValueKind.String && int.TryParse(port.GetString(), out n) ? n : null;

        // SRS counts as installed when its uninstall key has any value names; a missing key (null)
        // counts as none.
        f.SrsInstalled = (host.RegistryValueNames("HKLM", Bundle.SrsUninstallKey) ?? []).Length > 0;
        f.SrsVersion = host.RegistryValue("HKLM", Bundle.SrsUninstallKey, "DisplayVersion") as string;

        // OpenXR and OpenXR-MotionCompensation.
        f.OpenXrRuntime = Norm(host.RegistryValue("HKLM", Bundle.OpenXrKey, "ActiveRuntime") as string);
        // An install is needed when the version is absent or older than the bundled one. For
        // example, 1.2.0 below a bundled 1.3.0 needs it.
        f.OxrmcVersion = host.RegistryValue("HKLM", Bundle.OxrmcUninstallKey, "DisplayVersion") as string;
        // a version that does not parse is not known to be older
        f.OxrmcNeedsInstall = f.OxrmcVersion is null ||
                              Version.TryParse(f.OxrmcVersion, out var ov) && ov < Version.Parse(Bundle.OxrmcVersion);
        // The implicit layer value names are manifest paths; the one ending in OxrmcLayerJson is
        // the motion compensation layer.
        var layer = (host.RegistryValueNames("HKLM", Bundle.ImplicitLayersKey) ?? [])
            .FirstOrDefault(v => v.EndsWith(Bundle.OxrmcLayerJson, StringComparison.OrdinalIgnoreCase));
        if (layer is not null)
        {
            // Under the OpenXR loader's convention, a value of 0 enables the layer. A value that
            // is not numeric leaves OxrmcLayerEnabled unset.
            try { f.OxrmcLayerEnabled = Convert.ToInt64(host.RegistryValue("HKLM", Bundle.ImplicitLayersKey, layer)) == 0; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
            // library_path is resolved against the manifest's folder and kept only if that file
            // exists. An absolute library_path replaces the folder, as Path.Combine does with a
            // rooted second part.
            if (Norm(layer) is { } json && host.FileExists(json) && Json(host.ReadAllBytes(json)) is { } lj &&
                Find(lj, n => n == "api_layer") is { ValueKind: JsonValueKind.Object } api &&
                Find(api, n => n == "library_path") is { ValueKind: JsonValueKind.String } lp &&
                Norm(Path.Combine(Path.GetDirectoryName(json)!, Sep(lp.GetString()!))) is { } lib && host.FileExists(lib))
                f.OxrmcLibrary = lib;
        }
        // Any non-empty value of the disable variable counts as disabled.
        f.OxrmcDisabledByEnv = !string.IsNullOrEmpty(host.Env(Bundle.OxrmcDisableEnv));
        f.OxrmcGlobalIniExists = host.FileExists(paths.OxrmcGlobalIni);
        // Only [startup] enabled is read. An ini without that key gives null, which the next check
        // accepts as enabled.
        if (f.OxrmcGlobalIniExists) f.OxrmcGlobalEnabled = IniValue(Text(host, paths.OxrmcGlobalIni), "startup", "enabled");
        // All six conditions must hold. For example, enabled=0 in the global ini alone makes this
        // false.
        f.OxrmcReachesGame = f.OxrmcVersion is not null && f.OxrmcLayerEnabled == true && f.OxrmcLibrary is not null &&
                             !f.OxrmcDisabledByEnv && f.OxrmcGlobalIniExists && f.OxrmcGlobalEnabled is null or "1";

        // What runs.
        f.Game = host.Processes(Bundle.GameProcess);
        // The running flags only count processes by name, while Game and Bridges keep the full
        // ProcInfo lists.
        f.GameRunning = f.Game.Count > 0;
        f.GameLinkRunning = host.Processes(Bundle.GameLinkProcess).Count > 0;
        f.SimHubRunning = host.Processes(Bundle.SimHubProcess).Count > 0;
        f.SrsRunning = host.Processes(Bundle.SrsProcess).Count > 0;
        f.Bridges = host.Processes(Bundle.BridgeProcess);
        // Lists the older bridge process names that still have a running process.
        f.OlderBridgesRunning = Bundle.OlderBridges.Where(b => host.Processes(b).Count > 0).ToList();

        // A .NET 8 runtime is any Microsoft.NETCore.App subfolder whose name starts with "8.";
        // with no DotNetShared path the answer is false.
        var netCore = paths.DotNetShared is null ? null : Path.Combine(paths.DotNetShared, "Microsoft.NETCore.App");
        f.NetCore8 = netCore is not null && host.DirExists(netCore) &&
                     host.ListDirs(netCore).Any(d => Path.GetFileName(d).StartsWith("8.", StringComparison.Ordinal));
        // This is true only when this program is elevated but the desktop shell is not.
        f.LauncherElevatedAlone = host.SelfElevated() && !host.ShellElevated();
        return f;
    }

    // Paths read from the registry, a .vdf or a .json may use either separator.
    private static string Sep(string s) => s.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

    /// <summary>
    /// Blank input, and paths GetFullPath rejects, give null. Anything else becomes absolute with
    /// this platform's separators, and a relative path resolves against the current directory.
    /// </summary>
    private static string? Norm(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try { return Path.GetFullPath(Sep(s!.Trim())); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    // An app is installed when a library holds its manifest and Steam marks it fully installed
    // (StateFlags 4, not while it downloads); its folder is common/<installdir>.
    private static (string? Dir, object? Manifest) FindApp(IHost host, List<string> libs, string appId)
    {
        // Libraries are searched in order, and the first installed manifest wins. A manifest that
        // is not fully installed is skipped and the search goes on.
        foreach (var lib in libs)
        {
            var acf = Path.Combine(lib, "steamapps", "appmanifest_" + appId + ".acf");
            if (!host.FileExists(acf)) continue;
            var m = Root(Vdf(Text(host, acf)));
            // For example, StateFlags 6 has bit 4 set and counts, while 2 does not. A missing or
            // empty installdir also skips that library.
            if (Get(m, "installdir") is string dir && dir.Length > 0 && int.TryParse(Get(m, "StateFlags") as string, out var flags) && (flags & 4) != 0)
                return (Path.Combine(lib, "steamapps", "common", dir), m);
        }
        return (null, null);
    }

    // The text of a file, whatever its byte-order mark says.
    private static string Text(IHost host, string path)
    {
        // Byte-order mark detection is on: a UTF-8 or UTF-16 mark picks the encoding and is
        // dropped, and text without a mark is read as UTF-8.
        using var r = new StreamReader(new MemoryStream(host.ReadAllBytes(path)), Encoding.UTF8, true);
        return r.ReadToEnd();
    }

    private static JsonElement? Json(byte[] bytes)
    {
        // Trailing commas and comments are accepted, and malformed input gives null. The document
        // stays undisposed, so the returned RootElement remains readable.
        try { return JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }).RootElement; }
        catch (Exception e) when (e is JsonException or ArgumentException) { return null; }
    }

    // The first property whose name matches, at any depth (this object's own properties first).
    private static JsonElement? Find(JsonElement e, Func<string, bool> name)
    {
        // Direct properties are checked before descending, so a shallow match beats a deeper one.
        // Below that level the search is depth-first in document order.
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (name(p.Name)) return p.Value;
        var kids = e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().Select(p => p.Value),
            JsonValueKind.Array => e.EnumerateArray(),
            _ => Enumerable.Empty<JsonElement>(),
        };
        foreach (var k in kids)
            if (Find(k, name) is { } hit) return hit;
        return null;
    }

    /// <summary>
    /// Only JSON true and false map to a value. The string "true", numbers and a missing element
    /// all give null.
    /// </summary>
    private static bool? Bool(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.True => true, JsonValueKind.False => false, _ => null,
    };

    /// <summary>
    /// For example, the text "[Startup]\nenabled = 1" with section startup and key enabled gives
    /// "1". With no match the result is null.
    /// </summary>
    private static string? IniValue(string text, string section, string key)
    {
        var inSection = false;
        // Lines are split on \n and trimmed, so \r\n files work too. Each header switches
        // inSection on or off, and the first matching key wins.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("[")) inSection = line.TrimStart('[').TrimEnd(']').Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
            else if (inSection && line.IndexOf('=') is var eq and > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line[(eq + 1)..].Trim();
        }
        return null;
    }

    // Valve's KeyValues text: "key" "value" and "key" { ... }, // comments, keys matched ignoring case.
    private static Dictionary<string, object> Vdf(string s)
    {
        // The whole text parses as one top-level block, which ends when the tokens run out.
        var i = 0;
        return Block(s, ref i);
    }

    private static Dictionary<string, object> Block(string s, ref int i)
    {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Reads key and value pairs until a closing brace or the end of the text. An opening brace
        // where a key belongs is skipped.
        while (Token(s, ref i, out var brace) is { } key && !(brace && key == "}"))
        {
            if (brace) continue;
            var v = Token(s, ref i, out brace);
            // A key without a value, or whose value is a closing brace, ends the block.
            if (v is null || brace && v == "}") break;
            object value = brace ? Block(s, ref i) : v;
            // For duplicate keys, compared ignoring case, the first occurrence wins.
            if (!d.ContainsKey(key)) d[key] = value;
        }
        return d;
    }

    private static string? Token(string s, ref int i, out bool brace)
    {
        brace = false;
        // Skips whitespace and // comments up to the end of the line.
        while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/'))
            if (char.IsWhiteSpace(s[i])) i++;
            else while (i < s.Length && s[i] != '\n') i++;
        if (i >= s.Length) return null;
        // Braces are one-character tokens flagged by brace, so a quoted "{" stays an ordinary
        // string.
        if (s[i] is '{' or '}') { brace = true; return s[i++].ToString(); }
        var sb = new StringBuilder();
        if (s[i] == '"')
        {
            // an escape keeps the next character as it is: enough for \\ and \" in paths
            for (i++; i < s.Length && s[i] != '"'; i++) sb.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
            // Steps past the closing quote; an unterminated string runs to the end of the text.
            i++;
        }
        else
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('"' or '{' or '}')) sb.Append(s[i++]);
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first nested block among the top-level values, which is the outer block wrapping
    /// an .acf or .vdf file.
    /// </summary>
    private static Dictionary<string, object>? Root(Dictionary<string, object> d) => d.Values.OfType<Dictionary<string, object>>().FirstOrDefault();

    /// <summary>
    /// Missing keys and non-block nodes give null, so nested Get calls stay null-safe.
    /// </summary>
    private static object? Get(object? node, string key) => node is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;
}
