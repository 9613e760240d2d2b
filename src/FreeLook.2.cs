using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;

namespace SourceGolf;

/// <summary>The free-look key's own action, for its bindings page row, rebind UI and prompts.</summary>
[HarmonyPatch(typeof(ActionRebindOption), nameof(ActionRebindOption.Initialize))]
static class FreeLookRow {
    // Names the free-look row, and renames Walk, whose key crouches and slides.
    private static void Postfix(InputAction action, LocalizeStringEvent ___localizedName) {
        // Walk's row is matched by id, the free-look row by name.
        if (action.name != FreeLook.Name && action.id != PlayerInput.Controls.Gameplay.Walk.id) {
            return;
        }
        // Stop the localizer so the plain name stays
        ___localizedName.enabled = false;
        ___localizedName.OnUpdateString.Invoke(action.name == FreeLook.Name ? FreeLook.Name : "Crouch / Slide");
    }
}

[HarmonyPatch(typeof(ActionRebindOption), nameof(ActionRebindOption.GetLocalizedBindingName))]
static class FreeLookPrompt {
    // The same plain names in prompts
    private static bool Prefix(InputAction action, ref string __result) {
        if (action.name != FreeLook.Name && action.id != PlayerInput.Controls.Gameplay.Walk.id) {
            return true;
        }
        __result = action.name == FreeLook.Name ? FreeLook.Name : "Crouch / Slide";
        return false;
    }
}

/// <summary>
/// Adds the free-look action, bound to X, to the game's input asset. While it is held the camera's yaw no
/// longer steers a dive.
/// </summary>
[HarmonyPatch(typeof(GameControls), MethodType.Constructor)]
static class FreeLookBinding {
    // The constructor builds its asset from a JSON string literal; the action and its binding are added to
    // that string before InputActionAsset.FromJson reads it.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {
        List<CodeInstruction> code = new List<CodeInstruction>(source);
        System.Reflection.MethodInfo fromJson = AccessTools.Method(typeof(InputActionAsset), nameof(InputActionAsset.FromJson), new[] { typeof(string) });
        int load = code.FindIndex(i => i.Calls(fromJson));
        // Throwing makes the patch fail loudly instead of leaving the action out.
        if (load < 1 || code[load - 1].opcode != OpCodes.Ldstr) {
            throw new InvalidOperationException("Could not locate Golf's generated input asset.");
        }

        JObject asset = JObject.Parse((string)code[load - 1].operand);
        // The JSONPath filter selects the map named Gameplay.
        JObject gameplay = (JObject)asset.SelectToken("maps[?(@.name == 'Gameplay')]");
        ((JArray)gameplay["actions"]).Add(new JObject {
            ["name"] = FreeLook.Name, ["type"] = "Button",
            ["id"] = FreeLook.ActionId, ["expectedControlType"] = "Button",
        });
        ((JArray)gameplay["bindings"]).Add(new JObject {
            ["name"] = "", ["id"] = FreeLook.BindingId,
            ["path"] = "<Keyboard>/x", ["action"] = FreeLook.Name, ["groups"] = "Keyboard Mouse",
        });
        // The edited asset replaces the string literal, so FromJson reads it with the new action.
        code[load - 1].operand = asset.ToString(Formatting.None);
        return code;
    }
}

static class FreeLook {
    internal const string Name = "Free Look (Hold)";

    /// <summary>
    /// Fixed ids, so the action and binding are the same every time the asset is built.
    /// </summary>
    internal const string ActionId = "9a1cd130-25f6-4310-841c-a4e40f041299";
    internal const string BindingId = "b4aa93e6-b534-4392-aa88-78a34465902e";
    private static GameControls controls;
    private static InputAction action;
    internal static bool IsHeld {
        get {
            // The action is looked up again whenever the game's controls object is replaced; a
            // missing action reads as not held.
            if (!ReferenceEquals(controls, PlayerInput.Controls)) {
                controls = PlayerInput.Controls;
                action = controls.asset.FindAction("Gameplay/" + Name, false);
            }
            return action != null && action.IsPressed();
        }
    }

    // The yaw kept while free look is held, whose hold it is and on which camera.
    private static PlayerMovement holder;
    private static CameraModule heldCamera;
    private static double lastTick;
    private static float heading;

    internal static float GetHeading(PlayerMovement player, float cameraYaw, out bool independentLook) {
        CameraModule current = CameraModuleController.CurrentModule;
        double now = Time.fixedTimeAsDouble;
        // A hold lapses when the player or the camera changes, or when a step went by without a call.
        if (holder != player || heldCamera != current || now - lastTick > 1.5 * Time.fixedDeltaTime) {
            holder = null;
        }
        lastTick = now;

        bool hold = FreeLook.IsHeld;
        // Still true on the release step, so that step also keeps the held heading.
        independentLook = holder || hold;

        // The yaw is taken on the first held step.
        if (hold) {
            if (!holder) {
                holder = player;
                heldCamera = current;
                heading = player.Yaw;
            }
            return heading;
        }
        if (!holder) {
            return cameraYaw;
        }

        // On release the camera is turned to the held heading so steering resumes from it rather
        // than the old camera yaw.
        holder = null;
        if (current is OrbitCameraModule orbit) {
            orbit.SetYaw(heading);
        } else if (current is FirstPersonCameraModule firstPerson) {
            firstPerson.SetYaw(heading);
        }

        return heading;
    }
}
