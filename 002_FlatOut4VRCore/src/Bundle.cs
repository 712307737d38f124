namespace FlatOut4VR.Core;

/// <summary>Every name, identity and published location in one place. Nothing else hardcodes them.</summary>
internal static class Bundle
{
    public const string Title = "FlatOut 4 VR + Motion";
    public const string ExeName = "FlatOut 4 VR Motion.exe";   // the windows program, also run with --install and --play
    public const string ShortcutName = "FlatOut 4 VR Motion";  // Desktop and Start menu shortcut name
    public const string Credit = "FlatOut 4 VR + Motion by EVROVO Studios.";
    public const string Subtitle = "An unofficial fan mod for FlatOut 4: Total Insanity VR.";
    public const string Disclaimer = "Unofficial fan-made mod. Not affiliated with or endorsed by the game's developers or publisher, Valve, ShallXR, YawVR, SimHub, Sim Racing Studio or BuzzteeBear. FlatOut is a trademark of its owner.";

    // The licence this program asks before it changes anything.
    public const string LicenseTitle = "EVROVO Studios License Agreement";
    public const string LicenseFile = "EVROVO-EULA.txt";          // in the bundle
    public const string LicenseVersion = "1.0";
    public const string LicenseEffective = "October 17, 2026";
    public const string LicenseSha256 = "95c11be00b4060926819adad8f020127e12b378a5140b0dd8a3379e0f3c3ee8e";
    public const string LicenseTick1 = "I have read and agree to the EVROVO Studios License Agreement";
    public const string LicenseTick2 = "I accept the motion risks in Section 5 and the release in Section 7(b)";
    public const string LicenseStatement = "This is an unofficial fan mod, not affiliated with or endorsed by the game's developers or publisher, ShallXR/YawVR or the OpenXR-MotionCompensation author.";

    // The game.
    public const string GameAppId = "3844750";
    public const string GameName = "FlatOut 4: Total Insanity VR";
    public const string GameShortName = "FlatOut 4 VR";
    public const string GameProcess = "Flatout";          // the process this program recognises and starts the game with
    public const string GameExe = GameProcess + ".exe";
    // The game build (Steam buildid) the mod was tested against.
    public const string TestedGameBuildId = "23589359";

    // YawVR GameLink.
    public const string GameLinkAppId = "3376270";
    public const string GameLinkBetaBranch = "beta";      // the beta branch whose game list holds FlatOut 4 VR
    public const string GameLinkProcess = "YawVR GameLink";
    public const string GameLinkPluginRel = "gamelink/Gameplugins/FlatOut4Plugin.dll";
    public const string GameLinkProfileName = GameShortName + ".yawprofile";

    // OpenXR-MotionCompensation: pinned version, its download, and the SHA-256 and size it must match.
    public const string OxrmcVersion = "0.3.10.0";
    public const string OxrmcUrl = "https://github.com/BuzzteeBear/OpenXR-MotionCompensation/releases/download/v0.3.10.0-beta/Install_OpenXR-MotionCompensation_0.3.10.0.exe";
    public const string OxrmcFileName = "Install_OpenXR-MotionCompensation_0.3.10.0.exe";
    private const string OxrmcSha256 = "05a936b9a00aebf3914e89f3deb725a37698d066030a33ecf642b8016fc80a98";
    private const long OxrmcSize = 3_534_376;

    /// <summary>
    /// When the host supplies a test value for the key, it replaces the real one; otherwise the
    /// real value stands.
    /// </summary>
    public static string Pin(Host.IHost host, string key, string real) => host.TestPin(key) ?? real;
    public static string OxrmcHash(Host.IHost h) => Pin(h, "oxrmc.sha256", OxrmcSha256);
    /// <summary>
    /// The size goes through the same text pin, so a test value must parse as a whole number or
    /// long.Parse throws.
    /// </summary>
    public static long OxrmcInstallerSize(Host.IHost h) => long.Parse(Pin(h, "oxrmc.size", OxrmcSize.ToString()));
    public const string OxrmcUninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A6E4E3AB-454E-4B79-BDCD-A11B4E1AAF4D}_is1";
    public const string OxrmcLayerName = "XR_APILAYER_NOVENDOR_motion_compensation";
    public const string OxrmcLayerJson = OxrmcLayerName + ".json";
    /// <summary>
    /// The switch name is built from the layer name:
    /// "DISABLE_XR_APILAYER_NOVENDOR_motion_compensation". Renaming the layer renames the switch.
    /// </summary>
    public const string OxrmcDisableEnv = "DISABLE_" + OxrmcLayerName;
    public const string OpenXrKey = @"SOFTWARE\Khronos\OpenXR\1";
    /// <summary>
    /// Implicit layers sit under the OpenXR key, so changing OpenXrKey moves both.
    /// </summary>
    public const string ImplicitLayersKey = OpenXrKey + @"\ApiLayers\Implicit";

    // The game's per-profile OXRMC setting file.
    public const string OxrmcGameIniName = GameShortName + ".ini";
    /// <summary>
    /// These relative paths use forward slashes; SimHubGameSettingsRel uses a backslash.
    /// </summary>
    public const string OxrmcGameIniRel = "oxrmc/" + OxrmcGameIniName;
    public const string OxrmcOwnTrackerRel = "oxrmc/own-tracker/" + OxrmcGameIniName;

    // SimHub: its process, settings key, feed port and game settings.
    public const string SimHubProcess = "SimHubWPF";
    public const string SimHubExe = SimHubProcess + ".exe";
    public const string SimHubUserKey = @"SOFTWARE\SimHub";
    public const string SimHubUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{019253FE-5A17-42BE-A6B8-D71A729FA5DE}_is1";
    public const int SimHubDirtPort = 20779;                  // the Dirt Rally feed packet, which this game's data uses
    public const string SimHubGameSettingsRel = @"PluginsData\GameSettings.json";
    public const string SimHubDirtKey = "CodemastersDirtRally";

    // Sim Racing Studio.
    public const string SrsName = "Sim Racing Studio";
    public const string SrsProcess = "simracingstudio";
    public const string SrsExe = SrsProcess + ".exe";
    public const string SrsUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Studio Simulateur de Course Inc. Sim Racing Studio";
    public const int SrsApiPort = 33001;

    // The telemetry bridge this program runs out of sight, and the lines it writes.
    public const string BridgeProcess = "EVROVO-Telemetry-Bridge";
    public const string BridgeExeRel = "bridge/EVROVO-Telemetry-Bridge.exe";
    public const string BridgeTuningRel = "bridge/flatout4-tuning.cfg";
    /// <summary>
    /// The two argument lines differ only in the dirt feed: off for the SRS link and on for the
    /// SimHub link.
    /// </summary>
    public const string BridgeArgsSrs = "--no-auto --dirt off --exit-after-game";
    public const string BridgeArgsSimHub = "--no-auto --dirt on --exit-after-game";
    /// <summary>
    /// These lines are compared as text with what the bridge writes, so they must match it word for
    /// word.
    /// </summary>
    public const string BridgeWaitingLine = "Waiting for a game...";
    public const string BridgeGameFoundLine = "FlatOut 4 VR found.";
    public const string BridgeGameClosedLine = "FlatOut 4 VR closed.";
    public const string BridgeExitLine = "The game has closed, so the bridge closes too (--exit-after-game).";

    // OXRMC's shared status block, and the bit that says motion compensation is active.
    public const string OxrmcStatusMapping = @"Local\OXRMC_Status";
    public const int OxrmcActivatedBit = 4;

    // GameLink's own beta steps, ending with what to do next.
    public static string GameLinkBetaStepsThen(string then) =>
        $"Our plugin needs GameLink's {GameLinkBetaBranch} branch. In Steam, right-click {GameLinkProcess} > Properties > " +
        $"Betas > choose '{GameLinkBetaBranch}', let it update, then {then}.";

    // Names of earlier telemetry bridges.
    public static readonly string[] OlderBridges = ["GalacticRacer-Telemetry-Bridge", "FlatOut4-Telemetry-Bridge"];

    // The licence's two ticks.
    public static readonly string[] LicenseTicks = [LicenseTick1, LicenseTick2];
}
