/*
 * Loads settings and tuning at startup, applies every Harmony patch in the assembly, then decides
 * each frame whether modded movement is active. Update passes the practice setting to
 * SessionRules, swaps in that session's tuning, and drives stance networking and public lobby
 * admission. Any exception there switches movement off and pauses retries for five seconds.
 * MovementEnabled and Tuning are static so patches can read them directly, and SetMovement clears
 * dash, slide and animation state whenever movement switches off.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

namespace SourceGolf
{
    [BepInPlugin(Id, "Source Golf", Version)]
    [BepInIncompatibility("dorrefen.air-strafe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "dorrefen.sourcegolf", Version = "1.1.0";
        internal static ConfigEntry<bool> Assisted { get; private set; }
        internal static bool MovementEnabled { get; private set; }
        internal static MovementTuning Tuning { get; private set; }
        SessionRules sessions;
        readonly Speedometer hud = new Speedometer();
        readonly PublicLobbyAdmission admission = new PublicLobbyAdmission();
        Harmony patches;
        ConfigEntry<bool> rangeMovement;
        bool operational;
        float retryAt;
        Mirror.NetworkConnection sessionConnection;
        internal static BEosLobby PublicHostLobby { get; private set; }

        /// <summary>
        /// An I/O failure while importing older settings stops startup, leaving operational false
        /// so Update does nothing.
        /// </summary>
        void Awake()
        {
            try
            {
                if (LegacyConfig.Import(Config.ConfigFilePath))
                {
                    Config.Reload();
                    Logger.LogInfo("Imported settings from Golf Air Strafe.");
                }
            }
            catch (IOException error)
            {
                Logger.LogError("Could not import Golf Air Strafe settings: " + error.Message);
                return;
            }

            // imported tells TuningProfile.Load whether the config file still starts with the
            // header written by the older plugin.
            bool imported = File.Exists(Config.ConfigFilePath);
            if (imported)
                using (var reader = File.OpenText(Config.ConfigFilePath))
                    imported = reader.ReadLine() == "## Settings file was created by plugin Golf Air Strafe v1.9.0";
            Assisted = Config.Bind("Controls", "AssistedAirStrafing", true, "While airborne, hold forward and turn to strafe. Forward plus a side selects that side. Disable for Classic controls.");
            rangeMovement = Config.Bind("Practice", "SoloRangeAirStrafe", true, "Use modded air and ground movement in solo practice. Set false for stock movement with the same speedometer.");
            // If loading or patching throws, any patches already applied are removed and the
            // plugin stays inert.
            try
            {
                Tuning = TuningProfile.Load(Config, msg => Logger.LogWarning(msg), imported);
                sessions = new SessionRules(Tuning);
                patches = new Harmony(Id);
                patches.PatchAll(typeof(Plugin).Assembly);
                operational = true;
                Logger.LogInfo("Movement patch ready.");
            }
            catch (Exception error)
            {
                patches?.UnpatchSelf();
                Logger.LogError(error);
            }
        }

        void Update()
        {
            // retryAt uses unscaled time, so the back-off still runs out while game time is paused
            // or slowed.
            if (!operational || Time.unscaledTime < retryAt) return;
            try
            {
                // A client connection object different from the last frame's, including a change
                // to or from null, refills dash charges once.
                var seated = ReferenceEquals(sessionConnection, Mirror.NetworkClient.connection);
                if (!seated)
                {
                    sessionConnection = Mirror.NetworkClient.connection;
                    DashJump.Refill();
                }

                bool enabled = sessions.Evaluate(rangeMovement.Value);
                PublicHostLobby = sessions.PublicHostLobby;
                // Tuning is swapped only while movement is enabled and the session holds a
                // different tuning object; the dash recharge time is updated before the swap.
                if (enabled && !ReferenceEquals(Tuning, sessions.ActiveTuning))
                {
                    DashJump.ChangeRecharge(sessions.ActiveTuning.RechargeSeconds);
                    Tuning = sessions.ActiveTuning;
                }
                SetMovement(enabled);
                StanceNetwork.Tick();
                admission.Tick(PublicHostLobby);
            }
            catch (Exception error)
            {
                PublicHostLobby = null;
                admission.Tick(null);
                SetMovement(false);
                retryAt = Time.unscaledTime + 5f;
                Logger.LogWarning(error);
            }
        }

        /// <summary>
        /// Acts only on a change, so the clears and the log line run once per transition.
        /// </summary>
        void SetMovement(bool enabled)
        {
            if (MovementEnabled == enabled) return;
            MovementEnabled = enabled;
            if (!enabled)
            {
                DashJump.ResetDive();
                CrouchSlide.Clear();
                TravelAnimation.ClearControllers();
            }
            Logger.LogInfo("Source movement " + (enabled ? "enabled." : "disabled."));
        }

        void LateUpdate() { hud.Render(); }

        /// <summary>
        /// Teardown matches the failure path in Update, then stops stance networking, removes the
        /// patches and destroys the HUD.
        /// </summary>
        void OnDestroy() { PublicHostLobby = null; SetMovement(false); StanceNetwork.Stop(); patches?.UnpatchSelf(); hud.Destroy(); }
    }
}
