/*
 * Signals that the install record cannot be read, with a message that names the record file and
 * the reason, says nothing was changed, and points to the backups folder and each backup's
 * manifest.json.
 */
using System;
namespace FlatOut4VR.Core
{
    // Raised when this program's install record cannot be read; nothing is changed.
    internal sealed class StateDamagedException : Exception
    {
        /// <summary>
        /// Both arguments go into the fixed text exactly as given, and that text becomes the
        /// Exception's Message.
        /// </summary>
        public StateDamagedException(string file, string why)
            : base("This program's install record (" + file + ") is damaged (" + why +
                   "), so it cannot tell what it changed on this PC. Nothing was changed. " +
                   "Your original files are kept in the backups folder next to it; each backup " +
                   "folder has a manifest.json that lists where every file came from. Please contact " +
                   "EVROVO Studios where you got this file before installing again.")
        { }
    }
}
