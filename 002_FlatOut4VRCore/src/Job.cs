namespace FlatOut4VR.Core;

/// <summary>What one run of the program does (App.Decide).</summary>
internal enum Job { Install, Update, Repair, Play, Select, Ports, Uninstall, RefuseNewer }

/// <summary>How an install shows in the window and the log.</summary>
internal enum Mode { Install, Update, Repair }
