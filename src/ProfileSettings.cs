/*
 * Binds the add-on's settings and rebuilds the settings file when the version stored in it differs
 * from the running one. A fresh temporary file, or a copy of the old file for the 1.3.1 to 1.3.2
 * step, receives every default. The two personal toggles are then copied over and the version is
 * stamped. The result replaces the live file, which is then reloaded and rebound. Automatic saving
 * stays off for the whole load and is restored on every path.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace SourceGolf
{
    /// <summary>Current personal settings plus per-profile defaults for one SourceGolf version.</summary>
    sealed class ProfileSettings
    {
        internal readonly ConfigEntry<bool> Assisted, SoloRange, SendMismatchWarning;
        internal readonly ConfigEntry<string> MismatchWarningText;
        internal readonly ConfigEntry<float> MismatchWarningDelaySeconds;
        internal readonly ConfigEntry<int> DisconnectSeconds;
        internal readonly MovementTuning Tuning;

        ProfileSettings(ConfigFile config, Action<string> warn)
        {
            Assisted = BindAssisted(config);
            SoloRange = BindSoloRange(config);
            SendMismatchWarning = config.Bind("PublicLobby", "SendMismatchWarning", false, "When hosting a public lobby, send the configured chat messages to warn incompatible players.");
            MismatchWarningText = config.Bind("PublicLobby", "MismatchWarningText", PublicLobbyAdmission.DefaultWarning, "One chat message per nonblank line. Use \\n in this file. {playerName} (or {player}) is the player's name, {version} is the required version, and {timeLeft} is the remaining time. Example: hi, {playerName}!\\nthis lobby requires SourceGolf {version}.");
            // Line endings are normalised before the comparison, so a stored value saved with CRLF
            // still matches and is replaced by the shorter default text.
            if (MismatchWarningText.Value.Replace("\r\n", "\n") == PublicLobbyAdmission.PreviousDefaultWarning)
                MismatchWarningText.Value = PublicLobbyAdmission.DefaultWarning;
            // The range allows zero, which puts no gap between messages.
            MismatchWarningDelaySeconds = config.Bind(
                "PublicLobby",
                "MismatchWarningDelaySeconds",
                2f,
                new ConfigDescription(
                    "Minimum seconds between mismatch messages in lobby chat, shared across all joining players.",
                    new AcceptableValueRange<float>(0f, float.MaxValue)));
            // The range forbids zero and negative values, so a player always gets at least one
            // second.
            DisconnectSeconds = config.Bind(
                "PublicLobby",
                "DisconnectSeconds",
                JoinGrace.DefaultDisconnectSeconds,
                new ConfigDescription(
                    "Seconds from detecting a missing or different version to disconnecting that player. The timer pauses while the end of a hole holds a pending chat warning.",
                    new AcceptableValueRange<int>(1, int.MaxValue)));
            Tuning = TuningProfile.Load(config, warn);
        }

        internal static ProfileSettings Load(ConfigFile config, BepInPlugin plugin, Action<string> log, Action<string> warn)
        {
            string version = plugin.Version.ToString();
            // Saving is paused so that binding and setting entries during load do not rewrite the
            // file each time.
            bool autoSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                string previous = BindVersion(config).Value;
                if (previous != version)
                {
                    string current = config.ConfigFilePath;
                    string temporary = current + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    bool existing = File.Exists(current);
                    // Only an existing file moving exactly from 1.3.1 to 1.3.2 is copied, which
                    // keeps all of its values. Any other change starts from an empty temporary
                    // file, so every entry except the two personal toggles returns to its default.
                    bool preserveCaps = existing && previous == "1.3.1" && version == "1.3.2";
                    try
                    {
                        if (preserveCaps) File.Copy(current, temporary);
                        // Constructing ProfileSettings on the temporary file binds every entry,
                        // including the tuning profile, so the saved file contains all of them.
                        var defaults = new ConfigFile(temporary, false, plugin) { SaveOnConfigSet = false };
                        var profile = new ProfileSettings(defaults, warn);
                        // The personal toggles are read from the live file before it is replaced.
                        profile.Assisted.Value = BindAssisted(config).Value;
                        profile.SoloRange.Value = BindSoloRange(config).Value;
                        BindVersion(defaults).Value = version;
                        defaults.Save();
                        // Replace swaps the rebuilt file over the existing one; with no existing
                        // file it is moved into place. The finally removes any temporary file left
                        // after a failure.
                        if (existing) File.Replace(temporary, current, null);
                        else File.Move(temporary, current);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    // Reloading makes the live config read the rebuilt file before the entries are
                    // bound again.
                    config.Reload();
                    log(preserveCaps ? "Preserved " + previous + " settings and added jump cancel caps for " + version + "." : existing ? "Reset balance and lobby settings for " + version + ". Personal settings preserved." : "Initialized settings for " + version + ".");
                    return new ProfileSettings(config, warn);
                }
                var loaded = new ProfileSettings(config, warn);
                // When saving was enabled, one save writes any entries that were newly bound with
                // defaults.
                if (autoSave) config.Save();
                return loaded;
            }
            finally { config.SaveOnConfigSet = autoSave; }
        }

        static ConfigEntry<string> BindVersion(ConfigFile config) => config.Bind("Profile", "InitializedVersion", string.Empty, "Managed by Source Golf. Version that initialized balance and lobby settings.");
        static ConfigEntry<bool> BindAssisted(ConfigFile config) => config.Bind("Controls", "AssistedAirStrafing", true, "While airborne, hold forward and turn to strafe. Forward plus a side selects that side. Disable for Classic controls.");
        static ConfigEntry<bool> BindSoloRange(ConfigFile config) => config.Bind("Practice", "SoloRangeAirStrafe", true, "Use modded air and ground movement in solo practice. Set false for stock movement with the same speedometer.");
    }
}
