/*
 * Adds a held free-look key, a crouch key and a spring boots key to the game's Gameplay input map,
 * and gives their rebind rows plain labels. GameplayBindings rewrites the JSON string that the
 * GameControls constructor passes to InputActionAsset.FromJson, so every controls instance carries
 * the extra actions and default keys. FreeLook.IsHeld and GameplayBindings.Crouch then look those
 * actions up by name, and look them up again whenever PlayerInput.Controls becomes a different
 * instance. GetHeading is meant to be called once per physics step: while the key is held it
 * returns the yaw captured at the press, and on release it turns the camera to that heading once.
 */
using HarmonyLib;
using System;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;

namespace SourceGolf
{
    /// <summary>
    /// Holds one free-look session at a time: the player, the camera module and the yaw captured
    /// when the hold began.
    /// </summary>
    internal static class FreeLook
    {
        /// <summary>
        /// Used as the action name in the injected JSON, in the path IsHeld looks up, and in the
        /// label checks of FreeLookRow and FreeLookPrompt, so all of these change together.
        /// </summary>
        internal const string Name = "Free Look (Hold)";
        /// <summary>
        /// Fixed ids for the injected action and binding, so every controls instance built from the
        /// asset gets the same ids.
        /// </summary>
        internal const string ActionId = "9a1cd130-25f6-4310-841c-a4e40f041299";
        internal const string BindingId = "b4aa93e6-b534-4392-aa88-78a34465902e";

        private static GameControls controls;
        private static InputAction action;
        /// <summary>
        /// Null when no session is active; a new session starts only when this is null.
        /// </summary>
        private static PlayerMovement holder;
        private static CameraModule heldCamera;
        /// <summary>
        /// Fixed time of the previous GetHeading call, used to detect skipped physics steps.
        /// </summary>
        private static double lastTick;
        private static float heading;

        internal static bool IsHeld
        {
            get
            {
                // Compared by reference, so a recreated controls instance gets its action looked
                // up again; FindAction without the throw flag returns null for a missing action,
                // and that reads as not held.
                if (controls != PlayerInput.Controls)
                {
                    controls = PlayerInput.Controls;
                    action = controls.asset.FindAction("Gameplay/" + Name);
                }
                return action != null && action.IsPressed();
            }
        }

        internal static float GetHeading(PlayerMovement player, float cameraYaw, out bool independentLook)
        {
            var camera = CameraModuleController.CurrentModule;
            var now = Time.fixedTimeAsDouble;
            // A session ends if another player calls, the camera module changes, or more than 1.5
            // fixed steps have passed; with 0.02 s steps, a gap over 0.03 s means calls were
            // skipped, so an old hold cannot resume.
            if (holder != player || heldCamera != camera ||
                now - lastTick > 1.5 * Time.fixedDeltaTime) holder = null;

            // Always keep FixedUpdate sampling the same timeline. Timestamping a lone
            // physics press makes the next pass look like a 20ms stall.
            lastTick = now;
            var held = IsHeld;
            // Holder is still set on the release step, so look stays independent for that one step
            // and the caller gets the frozen heading one last time.
            independentLook = holder || held;
            if (held)
            {
                // The yaw is captured only on the first held step, so later steps return the same
                // heading while the camera turns freely.
                if (!holder)
                {
                    holder = player;
                    heldCamera = camera;
                    heading = player.Yaw;
                }
                return heading;
            }

            // Not held and no session: movement follows the camera yaw.
            if (!holder) return cameraYaw;
            holder = null;

            // Sync the short camera smoothing once on release. Writing it in
            // every ordinary frame would cancel the vanilla smooth movement.
            switch (camera)
            {
                case OrbitCameraModule orbit: orbit.SetYaw(heading); break;
                case FirstPersonCameraModule firstPerson: firstPerson.SetYaw(heading); break;
            }
            return heading;
        }
    }

    /// <summary>
    /// Patches the GameControls constructor so that the JSON it parses already contains the added
    /// actions and bindings.
    /// </summary>
    [HarmonyPatch(typeof(GameControls), MethodType.Constructor)]
    static class GameplayBindings
    {
        private static GameControls cachedControls;
        private static InputAction crouch;

        internal static InputAction Crouch
        {
            get
            {
                // The local player recreates this asset across lobbies; resolving
                // its action every fixed tick goes through plain dictionary lookups.
                if (cachedControls != PlayerInput.Controls)
                {
                    cachedControls = PlayerInput.Controls;
                    // Passing true makes FindAction throw if CrouchSlide is missing; null controls
                    // give a null action, and CrouchHeld then reads false.
                    crouch = cachedControls?.asset.FindAction("Gameplay/" + CrouchBinding.Name, true);
                }
                return crouch;
            }
        }
        internal static bool CrouchHeld => Crouch?.IsPressed() ?? false;

        /// <summary>
        /// Golf has no crouch binding. Add one to the asset Golf ships with so
        /// every bindings consumer -- the input icons, the rebind UI, keyboard
        /// save files -- sees it with no extra plumbing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> source)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(source);
            var fromJson = AccessTools.Method(typeof(InputActionAsset), nameof(InputActionAsset.FromJson),
                new[] { typeof(string) });
            // The asset JSON must be the string literal loaded just before the FromJson call; any
            // other shape throws, which fails the patch instead of building controls without the
            // actions.
            var construct = code.FindIndex(i => i.Calls(fromJson));
            if (construct < 1 || code[construct - 1].opcode != OpCodes.Ldstr)
                throw new InvalidOperationException("Could not locate Golf's generated input asset.");

            var json = Newtonsoft.Json.Linq.JObject.Parse((string)code[construct - 1].operand);
            var gameplay = (Newtonsoft.Json.Linq.JObject)json.SelectToken("maps[?(@.name == 'Gameplay')]");
            // Each action added below is paired with a binding whose action field names it and
            // whose group is Keyboard Mouse, so only that control scheme gets a default key.
            CrouchBinding.AddTo(gameplay);
            ((Newtonsoft.Json.Linq.JArray)gameplay["actions"]).Add(new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = SpringBoots.Name,
                ["type"] = "Button",
                ["id"] = "52ac9d1c-bf8c-4e43-bc48-e611ab0b979f",
                ["expectedControlType"] = "Button"
            });
            ((Newtonsoft.Json.Linq.JArray)gameplay["bindings"]).Add(new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = "",
                ["id"] = "1f936f9b-c7a4-4070-9aad-365920601ede",
                ["path"] = "<Keyboard>/c",
                ["action"] = SpringBoots.Name,
                ["groups"] = "Keyboard Mouse"
            });
            ((Newtonsoft.Json.Linq.JArray)gameplay["actions"]).Add(new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = FreeLook.Name,
                ["type"] = "Button",
                ["id"] = FreeLook.ActionId,
                ["expectedControlType"] = "Button"
            });
            ((Newtonsoft.Json.Linq.JArray)gameplay["bindings"]).Add(new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = "",
                ["id"] = FreeLook.BindingId,
                ["path"] = "<Keyboard>/x",
                ["action"] = FreeLook.Name,
                ["groups"] = "Keyboard Mouse"
            });
            // The edited JSON is written back compactly as the same literal, so the unchanged
            // FromJson call parses it.
            code[construct - 1].operand = json.ToString(Newtonsoft.Json.Formatting.None);
            return code;
        }
    }

    /// <summary>
    /// The added actions have no localized names, so the row's localizer is turned off and the
    /// label is set directly, with CrouchSlide shown as Crouch / Slide.
    /// </summary>
    [HarmonyPatch(typeof(ActionRebindOption), nameof(ActionRebindOption.Initialize))]
    static class FreeLookRow
    {
        [HarmonyPostfix]
        static void Postfix(InputAction action, LocalizeStringEvent ___localizedName)
        {
            if (action.name != FreeLook.Name && action.name != CrouchBinding.Name &&
                action.name != SpringBoots.Name) return;
            // Disabling the LocalizeStringEvent keeps it from replacing the text that the next
            // line pushes through OnUpdateString.
            ___localizedName.enabled = false;
            ___localizedName.OnUpdateString.Invoke(action.name == CrouchBinding.Name ? CrouchBinding.Label : action.name);
        }
    }

    [HarmonyPatch(typeof(ActionRebindOption), nameof(ActionRebindOption.GetLocalizedBindingName))]
    static class FreeLookPrompt
    {
        /// <summary>
        /// Returning false skips the original, so __result is the final name for the three added
        /// actions; every other action goes through the game's lookup.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(InputAction action, ref string __result)
        {
            if (action.name != FreeLook.Name && action.name != CrouchBinding.Name &&
                action.name != SpringBoots.Name) return true;
            __result = action.name == CrouchBinding.Name ? CrouchBinding.Label : action.name;
            return false;
        }
    }
}
