/*
 * Checks the input actions the plug-in adds to the game's controls, how they show in the rebind
 * menu, and a one-time migration of saved Walk overrides onto CrouchSlide. The header line of the
 * settings file, written by WriteSettings, names the plug-in that created it, and the tests use it
 * to choose whether the migration applies. A PlayerPrefs flag records the outcome: 1 after a
 * success or when nothing needed moving, and -1 after a failure, which makes the next load retry.
 * Unload clears Plugin so a test can load the plug-in again within the same test.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using Xunit;

namespace SourceGolf.Tests
{
    public class BindingTests : GameTest
    {
        /// <summary>
        /// The PlayerPrefs key holding the migration outcome.
        /// </summary>
        const string Flag = "golfmods.sourcegolf.SplitWalkCrouch";
        /// <summary>
        /// Walk is saved on left Ctrl and the pad's north button, the keys the migration moves to
        /// crouch. The Jump override on F must come through untouched.
        /// </summary>
        const string SavedWalk = "{\"bindings\":[" +
            "{\"action\":\"Gameplay/Walk\",\"id\":\"ccf7f00a-6f6f-48e2-ae17-965d01a33caf\",\"path\":\"<Keyboard>/leftCtrl\",\"interactions\":\"\",\"processors\":\"\"}," +
            "{\"action\":\"Gameplay/Walk\",\"id\":\"b68e4279-e3c8-4633-b944-49a83e1382d1\",\"path\":\"<Gamepad>/buttonNorth\",\"interactions\":\"\",\"processors\":\"\"}," +
            "{\"action\":\"Gameplay/Jump\",\"id\":\"b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d09\",\"path\":\"<Keyboard>/f\",\"interactions\":\"\",\"processors\":\"\"}]}";

        string BindingsPath => Path.Combine(Folder, "InputBindings.json");

        void WriteSettings(string creator)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, new[] { "## Settings file was created by plugin " + creator, "[Profile]", "InitializedVersion = 1.3.2" });
        }

        void Unload()
        {
            Chainloader.Unload(Plugin);
            Plugin = null;
        }

        /// <summary>
        /// Each action has one binding per control group; effectivePath includes any loaded
        /// override.
        /// </summary>
        static string KeyOf(InputAction action, string group) => action.bindings.Single(b => b.groups == group).effectivePath;

        [Fact]
        public void EveryControlsInstanceCarriesTheAddedActionsWithKeyboardKeys()
        {
            Range();
            // Both the shared instance and a freshly built GameControls must carry the added
            // actions.
            foreach (var controls in new[] { PlayerInput.Controls, new GameControls() })
            {
                var asset = controls.asset;
                Assert.Equal("<Mouse>/backButton", KeyOf(asset.FindAction("Gameplay/CrouchSlide"), "Keyboard Mouse"));
                // CrouchSlide has no pad binding by default.
                Assert.Equal("", KeyOf(asset.FindAction("Gameplay/CrouchSlide"), "Gamepad"));
                Assert.Equal("<Keyboard>/c", KeyOf(asset.FindAction("Gameplay/Use Spring Boots"), "Keyboard Mouse"));
                Assert.Equal("<Keyboard>/x", KeyOf(asset.FindAction("Gameplay/Free Look (Hold)"), "Keyboard Mouse"));
            }
            Crouch.Press();
            Assert.True(GameplayBindings.CrouchHeld);
        }

        [Fact]
        public void RebindRowsAndPromptsNameTheAddedActionsPlainly()
        {
            Range();
            var menu = SettingsMenu.Create();
            GameScene.Frame();
            var rows = menu.RebindOptions.ToDictionary(r => r.Action.name);
            Assert.Equal("Crouch / Slide", rows["CrouchSlide"].NameLabel.text);
            foreach (var added in new[] { "CrouchSlide", "Use Spring Boots", "Free Look (Hold)" })
                Assert.False(rows[added].GetComponent<LocalizeStringEvent>().enabled);
            Assert.True(rows["Jump"].GetComponent<LocalizeStringEvent>().enabled);
            Assert.Equal("Crouch / Slide", ActionRebindOption.GetLocalizedBindingName(rows["CrouchSlide"].Action));
            Assert.Equal("Jump", ActionRebindOption.GetLocalizedBindingName(rows["Jump"].Action));
        }

        [Theory]
        [InlineData("Source Golf v1.2.0", true)]
        [InlineData("Golf Air Strafe v1.9.0", true)]
        [InlineData("Source Golf v1.2.5", false)]
        public void SavedWalkOverridesMoveOntoCrouchForOlderSettingsFiles(string creator, bool moved)
        {
            WriteSettings(creator);
            File.WriteAllText(BindingsPath, SavedWalk);
            Range();
            var asset = PlayerInput.Controls.asset;
            // Loads the overrides file back in as the game would, after the plug-in has had its
            // chance to rewrite it.
            asset.LoadBindingOverridesFromJson(File.ReadAllText(BindingsPath));
            var crouch = asset.FindAction("Gameplay/CrouchSlide");
            var walk = asset.FindAction("Gameplay/Walk");
            Assert.Equal(moved ? "<Keyboard>/leftCtrl" : "<Mouse>/backButton", KeyOf(crouch, "Keyboard Mouse"));
            Assert.Equal(moved ? "<Gamepad>/buttonNorth" : "", KeyOf(crouch, "Gamepad"));
            // When migrated, Walk moves to left Shift; otherwise it keeps its saved left Ctrl.
            Assert.Equal(moved ? "<Keyboard>/leftShift" : "<Keyboard>/leftCtrl", KeyOf(walk, "Keyboard Mouse"));
            Assert.Equal("<Keyboard>/f", KeyOf(asset.FindAction("Gameplay/Jump"), "Keyboard Mouse"));
            // The flag is set to 1 even when nothing was moved.
            Assert.Equal(1, PlayerPrefs.GetInt(Flag));
        }

        [Fact]
        public void TheMigrationRunsOnce()
        {
            WriteSettings("Source Golf v1.2.0");
            File.WriteAllText(BindingsPath, SavedWalk);
            Load();
            Unload();
            Assert.Contains("Gameplay/CrouchSlide", File.ReadAllText(BindingsPath));
            // The same old header and saved file are written again; the flag left in PlayerPrefs
            // must stop a second rewrite.
            WriteSettings("Source Golf v1.2.0");
            File.WriteAllText(BindingsPath, SavedWalk);
            Load();
            Assert.Equal(SavedWalk, File.ReadAllText(BindingsPath));
        }

        [Fact]
        public void AFailedMigrationRunsAgainOnTheNextStart()
        {
            WriteSettings("Source Golf v1.2.0");
            // A cut-off JSON file makes the migration fail.
            File.WriteAllText(BindingsPath, "{\"bindings\":[");
            Load();
            Assert.Contains(Log, line => line.StartsWith("Could not migrate Walk and Crouch bindings. Will retry on restart."));
            Assert.Equal(-1, PlayerPrefs.GetInt(Flag));
            // The rest of the plug-in still loads after the failure.
            Assert.Contains("Movement patch ready.", Log);
            Unload();
            // Unloading rewrites the header with the current version, yet the -1 flag still makes
            // the next load retry.
            Assert.Equal("## Settings file was created by plugin Source Golf v1.3.2", File.ReadLines(ConfigPath).First());
            File.WriteAllText(BindingsPath, SavedWalk);
            Load();
            Assert.Contains("Gameplay/CrouchSlide", File.ReadAllText(BindingsPath));
            Assert.Equal(1, PlayerPrefs.GetInt(Flag));
        }
    }
}
