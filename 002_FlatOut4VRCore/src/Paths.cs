/*
 * Builds, once, from the host's environment variables and shell folders, the absolute locations
 * the installer and mod read or write, then maps each payload file's slash-separated relative path
 * to its destination. From must run first, because the fields are plain mutable strings filled
 * only there. Under tests containment by full-path prefix. TargetFor returns null for files that
 * stay off disk, for GameLink plugin files when the game plugin folder is unknown, and for paths
 * no prefix matches.
 */
using System;
using System.IO;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>
/// Everywhere the installer and the mod may write.
/// </summary>
internal sealed class Paths
{
    /// <summary>
    /// These are absolute paths assigned by From; null! only silences nullability warnings until
    /// then.
    /// </summary>
    public string AppData = null!, LocalAppData = null!, ProgramFiles = null!;
    public string GameLinkData = null!, SettingsDat = null!, GameLinkProfiles = null!;
    public string OxrmcDir = null!, OxrmcGameIni = null!, OxrmcGlobalIni = null!;
    public string Install = null!, InstalledExe = null!, StateFile = null!, Downloads = null!, Backups = null!, Logs = null!, License = null!;
    public string Desktop = null!, StartMenu = null!;
    public string? DotNetShared;

    public static Paths From(IHost host)
    {
        var appData = host.Env("APPDATA");
        var localAppData = host.Env("LOCALAPPDATA");
        // Both folders are required, since every per-user location below is built under one of
        // them.
        if (string.IsNullOrEmpty(appData) || string.IsNullOrEmpty(localAppData))
            throw new InvalidOperationException("Windows did not give this program its AppData folders.");
        var p = new Paths
        {
            AppData = Path.GetFullPath(appData), LocalAppData = Path.GetFullPath(localAppData),
            ProgramFiles = host.Env("ProgramFiles") ?? host.Env("ProgramW6432"),
        };
        p.GameLinkData = Path.Combine(p.AppData, "YawVR_GameLink");
        p.SettingsDat = Path.Combine(p.GameLinkData, "settings.dat");
        p.GameLinkProfiles = Path.Combine(p.GameLinkData, "Profiles");
        p.OxrmcDir = Path.Combine(p.LocalAppData, "OpenXR-MotionCompensation");
        p.OxrmcGameIni = Path.Combine(p.OxrmcDir, Bundle.OxrmcGameIniName);
        p.OxrmcGlobalIni = Path.Combine(p.OxrmcDir, "OpenXR-MotionCompensation.ini");
        p.Install = Path.Combine(p.LocalAppData, "EVROVO", "FlatOut4VR");
        p.InstalledExe = Path.Combine(p.Install, Bundle.ExeName);
        p.StateFile = Path.Combine(p.Install, "state.json");
        p.License = Path.Combine(p.Install, Bundle.LicenseFile);
        p.Downloads = Path.Combine(p.Install, "downloads");
        p.Backups = Path.Combine(p.Install, "backups");
        p.Logs = Path.Combine(p.Install, "logs");
        p.Desktop = host.DesktopDir();
        p.StartMenu = host.StartMenuProgramsDir();
        p.DotNetShared = string.IsNullOrEmpty(p.ProgramFiles) ? null : Path.Combine(p.ProgramFiles, "dotnet", "shared");
        return p;
    }

    public string DesktopLink => Path.Combine(Desktop, Bundle.ShortcutName + ".lnk");
    public string StartMenuLink => Path.Combine(StartMenu, Bundle.ShortcutName + ".lnk");
    public string StartMenuUninstallLink => Path.Combine(StartMenu, Bundle.ShortcutName + " - Uninstall.lnk");
    public string Bridge => Path.Combine(Install, "bridge");
    /// <summary>
    /// GetFileName keeps only the last segment, so this is Bridge\EVROVO-Telemetry-Bridge.exe.
    /// </summary>
    public string BridgeExe => Path.Combine(Bridge, Path.GetFileName(Bundle.BridgeExeRel));
    public string GameLinkProfile => Path.Combine(GameLinkProfiles, Bundle.GameLinkProfileName);

    /// <summary>Whether path lies inside root (full paths, case ignored as in Windows paths).</summary>
    public static bool Under(string? path, string? root)
    {
        if (path is null || root is null) return false;
        char sep = Path.DirectorySeparatorChar;
        // Appending the separator after trimming stops a sibling like C:\ab from matching root
        // C:\a, and means the root itself does not count as under itself.
        return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOxrmcForm(string rel) => rel == Bundle.OxrmcOwnTrackerRel;

    /// <summary>Where one payload file belongs, or null if it should not land on disk.</summary>
    public string? TargetFor(string rel, string? gamePluginsDir, string gameDir)
    {
        // The OXRMC form and art/ entries never get a destination, which agrees with what
        // Payload.Installable excludes.
        if (IsOxrmcForm(rel) || rel.StartsWith("art/", StringComparison.Ordinal)) return null;
        // Strips the matched prefix and turns '/' into '\\'; for example, bridge/x/y.dll becomes
        // x\y.dll under Bridge.
        string Sub(string prefix) => rel[prefix.Length..].Replace('/', '\\');
        if (rel.StartsWith("bridge/", StringComparison.Ordinal)) return Path.Combine(Bridge, Sub("bridge/"));
        if (rel.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal))
            return gamePluginsDir is null ? null : Path.Combine(gamePluginsDir, Sub("gamelink/Gameplugins/"));
        if (rel.StartsWith("oxrmc/", StringComparison.Ordinal)) return Path.Combine(OxrmcDir, Sub("oxrmc/"));
        if (rel.StartsWith("docs/", StringComparison.Ordinal)) return Path.Combine(Install, Sub("docs/"));
        // The license file is matched by exact name and goes to the install root; any other
        // unmatched path yields null.
        if (rel == Bundle.LicenseFile) return License;
        return null;
    }
}
