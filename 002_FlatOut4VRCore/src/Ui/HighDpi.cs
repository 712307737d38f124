using System.Windows.Forms;

namespace FlatOut4VR.Ui;

/// <summary>Windows' per-monitor DPI modes, which .NET Framework 4.8 sets in app.config rather than in code.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class HighDpiShim
{
    extension(Application)
    {
        /// <summary>.NET Framework has no SetHighDpiMode: the mode is left to the manifest, and the call says it was not set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
