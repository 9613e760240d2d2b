/*
 * Adds an Assisted Air Strafing Yes/No row to the settings menu, copied from the mouse-invert
 * control and placed right below it, and ties it to Plugin.Assisted.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;

namespace SourceGolf;

[HarmonyPatch(typeof(SettingsMenu), "Start")]
static class AssistOption
{
    static readonly AccessTools.FieldRef<DropdownOption, TextMeshProUGUI> Label =
        AccessTools.FieldRefAccess<DropdownOption, TextMeshProUGUI>("nameLabel");

    static void Postfix(SettingsMenu __instance)
    {
        // Clone the game's native Yes/No control so it is navigable and styled exactly like
        // the other settings.
        var model = __instance.mouseInvertY;
        var option = Object.Instantiate(model, model.transform.parent, false);
        option.name = "Assisted Air Strafing";
        option.transform.SetSiblingIndex(model.transform.GetSiblingIndex() + 1);

        var label = Label(option);
        // Disabling the copied localizer keeps it from replacing the new label text.
        if (label.GetComponent<LocalizeStringEvent>() is var localized && localized) localized.enabled = false;
        label.text = option.name;

        // Index 0 means Yes, so true selects 0 and the callback maps back the same way.
        option.valueWithoutNotify = Plugin.Assisted.Value ? 0 : 1;
        option.Initialize(() => Plugin.Assisted.Value = option.value == 0, -1);
    }
}
