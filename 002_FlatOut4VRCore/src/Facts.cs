using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>What is on this PC, as Locator.Gather found it. Null means it could not be told.</summary>
internal sealed class Facts
{
    // Steam, the game and GameLink.
    public string? SteamPath;
    public bool GameInstalled, GameExeFound;
    public string? GameDir, GameBuildId;
    public bool GameLinkFound, GameLinkInstalled, GameLinkOnBeta, SettingsDatExists;
    public string? GameLinkDir, GamePluginsDir;
    public bool? GameLinkTrackerFileOn, GameLinkAutoConnect;

    // The motion programs.
    public bool SimHubInstalled, SrsInstalled;
    public string? SimHubVersion, SrsVersion;
    public int? SimHubDirtPort;

    // OpenXR and OpenXR-MotionCompensation.
    public string? OpenXrRuntime, OxrmcVersion, OxrmcLibrary, OxrmcGlobalEnabled;
    public bool OxrmcNeedsInstall, OxrmcDisabledByEnv, OxrmcGlobalIniExists, OxrmcReachesGame;
    public bool? OxrmcLayerEnabled;

    // What runs.
    public List<ProcInfo> Game = new(), Bridges = new();
    public List<string> OlderBridgesRunning = new();
    public bool GameRunning, GameLinkRunning, SimHubRunning, SrsRunning;

    // This PC.
    public bool NetCore8, LauncherElevatedAlone;
}
