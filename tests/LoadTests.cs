/*
 * Covers the plugin's life cycle. Loading applies its Harmony patches and creates the speedometer,
 * and unloading removes both. Settings from the older air-strafe plugin are imported only when the
 * plugin has no file of its own. A failed patch leaves nothing patched, an exception during update
 * pauses movement for a while, and a client disconnect clears session rewards. Tests that patch
 * game methods with their own Harmony instances always unpatch in finally blocks, so later tests
 * see unmodified methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

namespace SourceGolf.Tests
{
    public class LoadTests : GameTest
    {
        /// <summary>
        /// Collects every owner id across all patched methods; Distinct folds an owner that patches
        /// several methods into a single entry.
        /// </summary>
        static string[] Owners() => HarmonyLib.Harmony.GetAllPatchedMethods()
            .SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners).Distinct().ToArray();

        /// <summary>
        /// The config folder is created first, because File.WriteAllLines does not create missing
        /// directories.
        /// </summary>
        void WriteConfig(string file, params string[] lines)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            File.WriteAllLines(Path.Combine(Folder, "config", file), lines);
        }

        [Fact]
        public void AwakeAppliesEveryPatchAndOnDestroyRemovesThem()
        {
            Range();
            Assert.Contains("Movement patch ready.", Log);
            Assert.True(Plugin.MovementEnabled);
            Assert.Contains(Plugin.Id, Owners());
            Assert.NotNull(GameObject.Find("SourceGolf Speedometer"));
            BepInEx.Bootstrap.Chainloader.Unload(Plugin);
            Plugin = null;
            Assert.DoesNotContain(Plugin.Id, Owners());
            Assert.False(Plugin.MovementEnabled);
            Assert.Null(GameObject.Find("SourceGolf Speedometer"));
        }

        [Fact]
        public void SpeedometerTextFollowsTheHorizontalSpeed()
        {
            var player = Range();
            var text = GameObject.Find("SourceGolf Speedometer").transform.Find("Text").GetComponent<TextMeshProUGUI>();
            Assert.StartsWith("0.0 m/s", text.text);
            // Only x and z count toward the shown speed: from (3, 4, 4) the horizontal speed is 5,
            // and the y of 4 alone is not above 4.
            player.Rigidbody.linearVelocity = new Vector3(3f, 4f, 4f);
            GameScene.Frame();
            // The velocity is read again after the frame because the step changes it. The 0.051
            // tolerance covers the one-decimal rounding of the text.
            var v = player.Rigidbody.linearVelocity;
            // The text is parsed with the invariant culture so the decimal point reads the same
            // whatever the machine's locale.
            float shown = float.Parse(text.text.Split(' ')[0], CultureInfo.InvariantCulture);
            Assert.True(shown > 4f);
            Assert.Equal(new Vector2(v.x, v.z).magnitude, shown, 0.051f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AwakeImportsTheOldSettingsOnlyWhenItsOwnFileIsAbsent(bool ownExists)
        {
            // The old file sets assisted strafing to false and the plugin's own file sets it to
            // true, so the final value shows which file was used.
            WriteConfig("golfmods.air-strafe.cfg", "## Settings file was created by plugin Golf Air Strafe v1.9.0", "[Controls]", "AssistedAirStrafing = false");
            if (ownExists)
                WriteConfig(Plugin.Id + ".cfg", "[Controls]", "AssistedAirStrafing = true", "[Profile]", "InitializedVersion = 1.3.2");
            Load();
            Assert.Equal(!ownExists, Log.Contains("Imported settings from Golf Air Strafe."));
            Assert.Equal(ownExists, Plugin.Assisted.Value);
            Assert.Contains("Movement patch ready.", Log);
        }

        // Wraps every string the constructor loads in an identity call, as a changed game build might.
        static IEnumerable<CodeInstruction> WrapStrings(IEnumerable<CodeInstruction> code)
        {
            foreach (var instruction in code)
            {
                yield return instruction;
                // Each ldstr is kept and followed by a call to Same, so every string keeps its
                // value but is no longer loaded by a bare literal alone.
                if (instruction.opcode == OpCodes.Ldstr) yield return CodeInstruction.Call(() => Same(null));
            }
        }

        /// <summary>
        /// This must be public and static so the call emitted by WrapStrings can bind to it.
        /// </summary>
        public static string Same(string text) => text;

        [Fact]
        public void AFailedPatchLeavesNothingPatchedAndUpdateIdle()
        {
            var game = new Harmony("tests.game-build");
            try
            {
                game.Patch(AccessTools.Constructor(typeof(GameControls)),
                    transpiler: new HarmonyMethod(typeof(LoadTests), nameof(WrapStrings)) { priority = Priority.First });
                Range();
                Frames(5);
                Assert.Contains(Log, line => line.Contains("Could not locate Golf's generated input asset."));
                Assert.DoesNotContain(Plugin.Id, Owners());
                Assert.DoesNotContain("Movement patch ready.", Log);
                Assert.False(Plugin.MovementEnabled);
            }
            finally { game.UnpatchSelf(); }
        }

        /// <summary>
        /// These fields are shared between the static prefix and the test: evaluations counts calls
        /// to SessionRules.Evaluate, and failing makes the prefix throw.
        /// </summary>
        static int evaluations;
        static bool failing;

        /// <summary>
        /// Runs as a Harmony prefix; returning true lets the original Evaluate run after it.
        /// </summary>
        static bool CountEvaluation()
        {
            evaluations++;
            if (failing) throw new InvalidOperationException("lobby read failed");
            return true;
        }

        [Fact]
        public void AnUpdateErrorDisablesMovementForFiveUnscaledSeconds()
        {
            Range();
            Assert.True(Plugin.MovementEnabled);
            var probe = new Harmony("tests.probe");
            try
            {
                probe.Patch(AccessTools.Method(typeof(SessionRules), nameof(SessionRules.Evaluate)), prefix: new HarmonyMethod(typeof(LoadTests), nameof(CountEvaluation)));
                evaluations = 0;
                failing = true;
                GameScene.Frame();
                failing = false;
                Assert.False(Plugin.MovementEnabled);
                Assert.Contains(Log, line => line.Contains("lobby read failed"));
                // Under a halved time scale, 19 frames of 0.25 add up to 4.75 seconds, just short
                // of five, so Evaluate is not called again. One more 0.5 frame passes five, and
                // the second evaluation turns movement back on.
                Time.timeScale = 0.5f;
                for (int i = 0; i < 19; i++) GameScene.Frame(0.25f);
                Assert.Equal(1, evaluations);
                Assert.False(Plugin.MovementEnabled);
                GameScene.Frame(0.5f);
                Assert.Equal(2, evaluations);
                Assert.True(Plugin.MovementEnabled);
            }
            finally { probe.UnpatchSelf(); failing = false; }
        }

        [Fact]
        public void AChangeOfClientConnectionResetsSessionState()
        {
            Range();
            // A chip-in reward plus three frames brings the reward stamina to 1; a disconnect and
            // one frame bring it back to 0.
            DashJump.RewardChipIn();
            Frames(3);
            Assert.Equal(1d, DashJump.RewardStamina);
            NetworkClient.Disconnect();
            GameScene.Frame();
            Assert.Equal(0d, DashJump.RewardStamina);
        }
    }
}
