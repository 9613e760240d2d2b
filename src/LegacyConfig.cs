/*
 * Imports the older settings file from the destination's folder once, only when the destination is
 * absent; true means this call created it.
 */
using System;
using System.IO;

namespace SourceGolf
{
    internal static class LegacyConfig
    {
        internal static bool Import(string destination)
        {
            string old = Path.Combine(Path.GetDirectoryName(destination), "golfmods.air-strafe.cfg");
            if (File.Exists(destination) || !File.Exists(old))
                return false;
            // Copying to a unique temporary name and then moving means the destination is created
            // by one move, never filled while copying.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(old, temporary);
                File.Move(temporary, destination);
                return true;
            }
            catch (IOException) when (File.Exists(destination)) { return false; }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
