/*
 * A Harmony postfix on the settings menu's Start clones the mouse-invert-Y dropdown row. It places
 * the clone right after that row, relabels it, and binds its value to Plugin.Assisted.
 */
namespace SourceGolf;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;

// Option clicks apply immediately.
[HarmonyPatch(typeof(SettingsMenu), nameof(SettingsMenu.Start))]
internal static class AssistOption
{
    /// <summary>
    /// Gives access to the private nameLabel field of a DropdownOption.
    /// </summary>
    private static readonly AccessTools
        .FieldRef<DropdownOption, TextMeshProUGUI> Label =
        AccessTools.FieldRefAccess<DropdownOption, TextMeshProUGUI>(
            "nameLabel");

    private static void Postfix(SettingsMenu __instance) {
        // The new row is placed directly after MouseInvertY.
        DropdownOption template = __instance.mouseInvertY;
        DropdownOption option = Object.Instantiate(
            template, template.transform.parent, false);
        option.name = "Assisted Air Strafing";
        // Passing false to Instantiate keeps the clone's local layout under the same parent. The
        // sibling index then places it below the template.
        option.transform.SetSiblingIndex(
            template.transform.GetSiblingIndex() + 1);

        // The clone still wears the source row's localized string. Replace it
        // with a plain name.
        TextMeshProUGUI label = Label(option);
        LocalizeStringEvent localizer = label.GetComponent<LocalizeStringEvent>();
        // The label may carry no localizer; when one is present it is disabled so it cannot
        // overwrite the plain text.
        if (localizer) localizer.enabled = false;
        label.text = option.name;

        // Option 0 is "On"; option 1 is "Off".
        option.valueWithoutNotify = Plugin.Assisted.Value ? 0 : 1;
        // The callback writes the config entry on every change and maps index 0 to true.
        option.Initialize(() =>
            Plugin.Assisted.Value = option.value == 0,
            animationClosed: false);
    }
}
