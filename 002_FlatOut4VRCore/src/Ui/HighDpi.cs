using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FlatOut4VR.Ui;

/// <summary>Windows' DPI modes, as .NET names them; .NET Framework 4.8 has no call that takes them.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class HighDpiShim
{
    // Windows 10 1703 and later. The contexts -1 to -5 are the modes in HighDpiMode's order.
    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    extension(Application)
    {
        /// <summary>
        /// Sets this process's DPI awareness to the mode asked and says whether that worked: false
        /// when Windows refuses it (the mode is set already) or has no such call (off Windows, or an
        /// older Windows), and the window then opens as it is.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)mode)); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }
}
