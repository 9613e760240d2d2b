/*
 * Imports the legacy config beside the destination, but only when the destination is absent and
 * the legacy file exists, and returns whether the import happened.
 */
using System;
using System.IO;

namespace SourceGolf;

static class LegacyConfig {
    internal static bool Import(string destination) {
        string directory = Path.GetDirectoryName(destination);
        string legacy = Path.Combine(directory, "golfmods.air-strafe.cfg");
        if (File.Exists(destination) || !File.Exists(legacy)) return false;
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.Copy(legacy, temporary);
            // The copy is made under a temporary name first, so a partial copy never sits at the
            // destination path.
            File.Move(temporary, destination);
            return true;
        } catch (IOException) when (File.Exists(destination)) {
            // The destination was created in the meantime; it is left as it is.
            return false;
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
