/*
 * Boots the movement add-on and drives it every frame. Awake imports legacy settings, migrates the
 * Walk and Crouch bindings once, loads profile settings and applies all Harmony patches. It sets
 * operational only if every one of those steps succeeded. Each Update resets per-session slide and
 * jump state when the client connection object changes, asks SessionRules whether modded movement
 * is allowed, and swaps in new tuning. It then ticks stance networking and public-lobby admission.
 * Any exception in Update disables movement and pauses evaluation for five seconds of unscaled
 * time, and OnDestroy undoes movement, networking and patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using System;
using System.IO;
using UnityEngine;

namespace SourceGolf
{
    [BepInPlugin(Id, "Source Golf", Version)]
    [BepInIncompatibility("golfmods.air-strafe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "golfmods.sourcegolf";
        internal const string Version = "1.3.2";
        internal static ConfigEntry<bool> Assisted { get; private set; }
        internal static bool MovementEnabled { get; private set; }
        internal static MovementTuning Tuning { get; private set; }
        internal static BEosLobby PublicHostLobby { get; private set; }

        SessionRules sessions;
        readonly PublicLobbyAdmission admission = new PublicLobbyAdmission();
        readonly Speedometer hud = new Speedometer();
        Harmony patches;
        ProfileSettings settings;
        bool operational;
        float retryAt;
        NetworkConnection sessionConnection;

        void Awake()
        {
            // An IOException while importing returns from Awake at once, so no patches are applied
            // and operational stays false.
            try
            {
                if (LegacyConfig.Import(Config.ConfigFilePath))
                {
                    // Reload so the bound Config object sees the values the import wrote to the
                    // file.
                    Config.Reload();
                    Logger.LogInfo("Imported settings from Golf Air Strafe.");
                }
            }
            catch (IOException exception) { Logger.LogError("Could not import Golf Air Strafe settings: " + exception.Message); return; }

            // The first line stays null when no settings file exists; it feeds the binding
            // migration check below.
            string firstLine = null;
            if (File.Exists(Config.ConfigFilePath))
                using (var config = File.OpenText(Config.ConfigFilePath)) firstLine = config.ReadLine();

            // The PlayerPrefs flag holds 1 once migration is finished. It holds -1 once migration
            // was chosen but not yet confirmed, so a restart after a failure migrates again even
            // if the file check no longer matches.
            int migration = PlayerPrefs.GetInt("golfmods.sourcegolf.SplitWalkCrouch", 0);
            if (migration != 1)
            {
                try
                {
                    if (migration == -1 || CrouchBinding.WasWalkUsedForCrouch(firstLine) || firstLine == "## Settings file was created by plugin Golf Air Strafe v1.9.0")
                    {
                        PlayerPrefs.SetInt("golfmods.sourcegolf.SplitWalkCrouch", -1);
                        PlayerPrefs.Save();
                        CrouchBinding.MigrateSavedOverrides(Path.Combine(Application.persistentDataPath, "InputBindings.json"));
                    }
                    PlayerPrefs.SetInt("golfmods.sourcegolf.SplitWalkCrouch", 1);
                    PlayerPrefs.Save();
                }
                catch (Exception exception) { Logger.LogWarning("Could not migrate Walk and Crouch bindings. Will retry on restart. " + exception.Message); }
            }

            // If anything here throws, patches that were already applied are removed and
            // operational stays false, so Update returns immediately for the rest of the session.
            try
            {
                settings = ProfileSettings.Load(Config, Info.Metadata, message => Logger.LogInfo(message), message => Logger.LogWarning(message));
                Assisted = settings.Assisted;
                Tuning = settings.Tuning;
                sessions = new SessionRules(Tuning);
                patches = new Harmony(Id);
                patches.PatchAll(typeof(Plugin).Assembly);
                operational = true;
                Logger.LogInfo("Movement patch ready.");
            }
            catch (Exception exception) { patches?.UnpatchSelf(); Logger.LogError(exception); }
        }

        void Update()
        {
            // retryAt starts at zero, so the first frame runs; afterwards it holds the back-off
            // time set by the catch below.
            if (!operational || Time.unscaledTime < retryAt) return;
            try
            {
                // The reference comparison catches every change of connection object, including a
                // drop to null, so landing and session jump state never carries from one session
                // into the next.
                if (!ReferenceEquals(sessionConnection, NetworkClient.connection))
                {
                    sessionConnection = NetworkClient.connection;
                    CrouchSlide.ResetLanding();
                    DashJump.ResetSession();
                }
                bool enabled = sessions.Evaluate(settings.SoloRange.Value);
                PublicHostLobby = sessions.PublicHostLobby;
                // The comparison is by reference, so any new MovementTuning object from
                // SessionRules triggers the swap, even one with identical values.
                if (enabled && !ReferenceEquals(Tuning, sessions.ActiveTuning))
                {
                    DashJump.ChangeRecharge(sessions.ActiveTuning.RechargeSeconds);
                    Tuning = sessions.ActiveTuning;
                }
                SetMovement(enabled);
                StanceNetwork.Tick();
                admission.Tick(PublicHostLobby, settings);
            }
            catch (Exception exception)
            {
                // On failure, the lobby is cleared and admission is ticked with null, so admission
                // stops acting on a lobby that may be stale until the retry.
                PublicHostLobby = null;
                admission.Tick(null, settings);
                SetMovement(false);
                retryAt = Time.unscaledTime + 5f;
                Logger.LogWarning(exception);
            }
        }

        void SetMovement(bool enabled)
        {
            // Only transitions act, so repeated per-frame calls with the same value change nothing
            // and log nothing.
            if (MovementEnabled == enabled) return;
            MovementEnabled = enabled;
            if (!enabled) { DashJump.ResetDive(); DashJump.ClearCrouchTap(); CrouchSlide.Clear(); TravelAnimation.ClearControllers(); }
            Logger.LogInfo("Source movement " + (enabled ? "enabled." : "disabled."));
        }

        void LateUpdate() => hud.Render();

        /// <summary>
        /// Movement is disabled before networking stops and patches are removed, so the cleanup in
        /// SetMovement still runs while the patched code is active.
        /// </summary>
        void OnDestroy()
        {
            PublicHostLobby = null;
            SetMovement(false);
            StanceNetwork.Stop();
            patches?.UnpatchSelf();
            hud.Destroy();
        }
    }
}
