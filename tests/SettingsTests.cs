/*
 * Checks how the plugin's BepInEx config file is created, checked and migrated. WriteSettings
 * writes a file stamped with a version in its header and Profile section, and Load reads it. Saved
 * parses the resulting file back into keys of the form Section.Key together with each key's
 * documented default, and Warnings collects logged warnings. The tests compare the values the
 * plugin uses with what stays in the file, including files rebuilt from older versions and the
 * settings-menu row for assisted strafing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace SourceGolf.Tests
{
    public class SettingsTests : GameTest
    {
        void WriteSettings(string version, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, new[] { "## Settings file was created by plugin Source Golf v" + version, "[Profile]", "InitializedVersion = " + version }.Concat(lines));
        }

        // "Section.Key" to the text after " = ", with the default written on the comment line above it.
        Dictionary<string, (string value, string fallback)> Saved()
        {
            var saved = new Dictionary<string, (string, string)>();
            // The fallback carries over from the most recent default-value comment, so each key
            // pairs with the comment written above it.
            string section = "", fallback = null;
            foreach (var line in File.ReadAllLines(ConfigPath))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("# Default value: ")) fallback = line.Substring(17);
                else if (!line.StartsWith("#") && line.Contains(" = "))
                    saved[section + "." + line.Substring(0, line.IndexOf(" = "))] = (line.Substring(line.IndexOf(" = ") + 3), fallback);
            }
            return saved;
        }

        /// <summary>
        /// Read fresh on each access from the logger's captured entries, keeping only warning-level
        /// messages.
        /// </summary>
        static string[] Warnings => BepInEx.Logging.Logger.Entries.Where(e => e.Level == LogLevel.Warning).Select(e => e.Message).ToArray();

        [Fact]
        public void AFirstStartWritesEveryKeyAtItsDefaultAndStampsTheVersion()
        {
            Load();
            Assert.Contains("Initialized settings for 1.3.2.", Log);
            Assert.Equal("## Settings file was created by plugin Source Golf v1.3.2", File.ReadLines(ConfigPath).First());
            var saved = Saved();
            // Keys span eleven sections in this order, 37 keys in all.
            Assert.Equal(new[] { "Air", "Controls", "Dash", "DoubleJump", "HuntersRifle", "Practice", "Profile", "PublicLobby", "RocketDriver", "Slide", "Stamina" },
                saved.Keys.Select(k => k.Split('.')[0]).Distinct());
            Assert.Equal(37, saved.Count);
            Assert.Equal("1.3.2", saved["Profile.InitializedVersion"].value);
            // Every key except the version stamp is written equal to its own default.
            Assert.All(saved.Where(s => s.Key != "Profile.InitializedVersion"), s => Assert.Equal(s.Value.fallback, s.Value.value));
            Assert.Equal(new MovementTuning().Encode(), Plugin.Tuning.Encode());
            Assert.Empty(Warnings);
        }

        [Fact]
        public void AnOutOfRangeValueIsReportedAndItsDefaultKept()
        {
            // EntrySpeed of 2 with ExitSpeed of 3 rejects the exit speed and uses 2 instead, while
            // AirAcceleration of -1 falls back to 10. The rejected value stays in the file, but
            // the default is what the plugin uses.
            WriteSettings("1.3.2", "[Air]", "AirAcceleration = -1", "[Slide]", "EntrySpeed = 2", "ExitSpeed = 3");
            Load();
            Assert.Equal(new[] { "Invalid ExitSpeed. Using 2.", "Invalid AirAcceleration. Using 10." }, Warnings);
            Assert.Equal(10f, Plugin.Tuning.Acceleration);
            Assert.Equal(2f, Plugin.Tuning.SlideEntry);
            Assert.Equal(2f, Plugin.Tuning.SlideExit);
            var saved = Saved();
            Assert.Equal("-1", saved["Air.AirAcceleration"].value);
            Assert.Equal(37, saved.Count);
        }

        [Fact]
        public void AnInvalidDivePairResetsAllFourValues()
        {
            // An early exit speed of 20 with equal early and late thresholds fails as a pair, so
            // all four dive values fall back together.
            WriteSettings("1.3.2", "[Dash]", "DiveEarlyExitSpeed = 20", "DiveEarlyThreshold = 6", "DiveLateThreshold = 6");
            Load();
            Assert.Equal(new[] { "Invalid dive jump target or threshold pair. Using default exit speeds and thresholds." }, Warnings);
            var defaults = new MovementTuning();
            Assert.Equal((defaults.EarlyExit, defaults.LateExit, defaults.EarlySpeed, defaults.LateSpeed),
                (Plugin.Tuning.EarlyExit, Plugin.Tuning.LateExit, Plugin.Tuning.EarlySpeed, Plugin.Tuning.LateSpeed));
        }

        [Theory]
        [InlineData(200, 150, 0, 0)]
        [InlineData(200, 0, 200, 0)]
        [InlineData(-50, 0, 0, 0)]
        public void DashJumpTimingsAreCheckedAsAPair(int open, int close, int keptOpen, int keptClose)
        {
            // 200/150 is rejected and both values reset to 0, 200/0 is kept as given, and -50 is
            // rejected. A warning is logged exactly when the open value did not survive.
            WriteSettings("1.3.2", "[Dash]", "DashJumpOpenMs = " + open, "DashJumpCloseMs = " + close);
            Load();
            Assert.Equal((keptOpen, keptClose), (Plugin.Tuning.OpenMs, Plugin.Tuning.CloseMs));
            Assert.Equal(keptOpen != open, Warnings.Contains("Invalid dash-jump timing pair. Using the whole airborne dive."));
        }

        [Theory]
        [InlineData("1.2.0", "10", "Reset balance and lobby settings for 1.3.2. Personal settings preserved.")]
        [InlineData("1.3.1", "20", "Preserved 1.3.1 settings and added jump cancel caps for 1.3.2.")]
        public void AFileFromAnotherVersionIsRebuiltKeepingThePersonalToggles(string version, string acceleration, string message)
        {
            // From 1.2.0 the balance settings reset, so acceleration returns to 10; from 1.3.1
            // they are kept at 20. The personal toggles stay false in both cases, and the
            // rewritten file holds all 37 keys with the new stamp and leaves no .tmp file behind.
            WriteSettings(version, "[Air]", "AirAcceleration = 20", "[Controls]", "AssistedAirStrafing = false", "[Practice]", "SoloRangeAirStrafe = false");
            Load();
            Assert.Contains(message, Log);
            Assert.Equal(float.Parse(acceleration), Plugin.Tuning.Acceleration);
            Assert.False(Plugin.Assisted.Value);
            var saved = Saved();
            Assert.Equal(37, saved.Count);
            Assert.Equal("1.3.2", saved["Profile.InitializedVersion"].value);
            Assert.Equal(acceleration, saved["Air.AirAcceleration"].value);
            Assert.Equal("false", saved["Controls.AssistedAirStrafing"].value);
            Assert.Equal("false", saved["Practice.SoloRangeAirStrafe"].value);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ConfigPath), "*.tmp"));
        }

        [Fact]
        public void TheAssistedRowFollowsMouseInvertYAndSetsTheSetting()
        {
            Load();
            var menu = SettingsMenu.Create();
            GameScene.Frame();
            // The rows share the invert-Y control's parent, and the assisted row sits directly
            // after it.
            var rows = menu.mouseInvertY.transform.parent;
            Assert.Equal(new[] { "Mouse Invert Y", "Assisted Air Strafing", "Camera Shake" }, Enumerable.Range(0, rows.childCount).Select(i => rows.GetChild(i).name));
            var row = rows.GetChild(1).GetComponent<DropdownOption>();
            Assert.Equal("Assisted Air Strafing", row.NameLabel.text);
            // For both dropdowns index 0 means on and 1 means off: invert Y is off, and assisted
            // strafing is on.
            Assert.Equal((1, 0), (menu.mouseInvertY.value, row.value));
            // Setting the row to 1 writes false to the setting and to the file right away and
            // leaves invert Y untouched. Changing invert Y afterwards does not touch the assisted
            // setting.
            row.value = 1;
            Assert.False(Plugin.Assisted.Value);
            Assert.Equal("false", Saved()["Controls.AssistedAirStrafing"].value);
            Assert.False(GameSettings.All.General.InvertMouseY);
            menu.mouseInvertY.value = 0;
            Assert.True(GameSettings.All.General.InvertMouseY);
            Assert.False(Plugin.Assisted.Value);
        }
    }
}
