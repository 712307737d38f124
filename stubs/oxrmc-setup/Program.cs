// Stands in for OpenXR-MotionCompensation's installer (Install_OpenXR-MotionCompensation_0.3.10.0.exe),
// which cannot be downloaded here. Run inside a sandbox PC (FLATOUT4VR_SANDBOX = its root), it leaves
// the PC as that installer leaves one: its uninstall key (DisplayVersion 0.3.10.0), the implicit
// OpenXR layer (JSON and library) registered and enabled, and its own settings file with
// [startup] enabled = 1. The switches /SP- /NORESTART /LOG="..." are accepted; the log is written
// when it lies in the sandbox. Without a sandbox it refuses (exit code 1).
using System.Web.Script.Serialization;

namespace OxrmcSetup;

internal static class Program
{
    private const string Version = "0.3.10.0";
    private const string Layer = "XR_APILAYER_NOVENDOR_motion_compensation";
    private const string UninstallKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A6E4E3AB-454E-4B79-BDCD-A11B4E1AAF4D}_is1";
    private const string ImplicitKey = @"HKLM\SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";

    private static int Main(string[] args)
    {
        var root = Environment.GetEnvironmentVariable("FLATOUT4VR_SANDBOX");
        if (string.IsNullOrEmpty(root) || !File.Exists(Path.Combine(root, "pc.json")))
        {
            Console.Error.WriteLine("This stand-in installer runs only inside a sandbox PC (FLATOUT4VR_SANDBOX).");
            return 1;
        }
        root = Path.GetFullPath(root).TrimEnd('/');
        var log = args.FirstOrDefault(a => a.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))?.Substring(5).Trim('"');

        // The program's folder: the layer's manifest and the library it names, side by side.
        var dir = Path.Combine(root, "Program Files", "OpenXR-MotionCompensation");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, Layer + ".dll"), "stand-in for the OpenXR-MotionCompensation layer library\n");
        File.WriteAllText(Path.Combine(dir, Layer + ".json"),
            "{\n  \"file_format_version\": \"1.0.0\",\n  \"api_layer\": {\n" +
            $"    \"name\": \"{Layer}\",\n    \"library_path\": \"./{Layer}.dll\",\n" +
            "    \"api_version\": \"1.0\",\n    \"implementation_version\": \"1\",\n" +
            "    \"description\": \"OpenXR-MotionCompensation (sandbox stand-in)\",\n" +
            $"    \"disable_environment\": \"DISABLE_{Layer}\"\n  }}\n}}\n");

        // Its settings: made once, a pilot's own settings are kept.
        var ini = Path.Combine(root, "Users", "pilot", "AppData", "Local", "OpenXR-MotionCompensation", "OpenXR-MotionCompensation.ini");
        if (!File.Exists(ini))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
            File.WriteAllText(ini, "[startup]\nenabled = 1\n");
        }

        // The registry, in pc.json: paths in the %ProgramFiles% form so the PC can be copied anywhere.
        var pcFile = Path.Combine(root, "pc.json");
        var json = new JavaScriptSerializer();
        var pc = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(pcFile));
        var registry = Key(pc, "registry");
        var un = Key(registry, UninstallKey);
        un["DisplayName"] = "OpenXR-MotionCompensation";
        un["DisplayVersion"] = Version;
        un["InstallLocation"] = "%ProgramFiles%/OpenXR-MotionCompensation";
        Key(registry, ImplicitKey)[$"%ProgramFiles%/OpenXR-MotionCompensation/{Layer}.json"] = 0;
        File.WriteAllText(pcFile, Indent(json.Serialize(pc)));

        if (log is not null && Path.GetFullPath(log).StartsWith(root + "/", StringComparison.Ordinal))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))!);
            File.WriteAllText(log, $"OpenXR-MotionCompensation {Version} installed (sandbox stand-in) in {dir}\n");
        }
        return 0;
    }

    // Lays the JSON out over lines again, so pc.json stays easy to edit by hand.
    private static string Indent(string json)
    {
        var sb = new System.Text.StringBuilder();
        int depth = 0;
        bool inString = false;
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            if (inString)
            {
                sb.Append(c);
                if (c == '\\') sb.Append(json[++i]);
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') inString = true;
            if (c is '{' or '[' && json[i + 1] is '}' or ']') { sb.Append(c).Append(json[++i]); continue; }
            if (c is '}' or ']') sb.Append('\n').Append(' ', 2 * --depth);
            sb.Append(c);
            if (c is '{' or '[') sb.Append('\n').Append(' ', 2 * ++depth);
            else if (c == ',') sb.Append('\n').Append(' ', 2 * depth);
            else if (c == ':') sb.Append(' ');
        }
        return sb.Append('\n').ToString();
    }

    // The object under a name, matched ignoring case as registry keys are; made when missing.
    private static Dictionary<string, object> Key(Dictionary<string, object> parent, string name)
    {
        var found = parent.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        if (found is not null && parent[found] is Dictionary<string, object> d) return d;
        return (Dictionary<string, object>)(parent[found ?? name] = new Dictionary<string, object>());
    }
}
