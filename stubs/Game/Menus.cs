// Stand-in for the game's settings menu: dropdown rows (mouse invert Y) and the control rebind rows.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;

public class DropdownOption : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI nameLabel;
    int current;
    Action onValueChanged;
    public readonly List<string> Options = new List<string> { "On", "Off" };
    public bool AnimationClosed { get; private set; }
    public TextMeshProUGUI NameLabel => nameLabel;

    public int valueWithoutNotify { get => current; set => current = Mathf.Clamp(value, 0, Math.Max(0, Options.Count - 1)); }
    // Choosing a value tells the owner.
    public int value { get => current; set { valueWithoutNotify = value; onValueChanged?.Invoke(); } }

    public void Initialize(Action onValueChanged, bool animationClosed = true)
    {
        this.onValueChanged = onValueChanged;
        AnimationClosed = animationClosed;
    }

    // Builds a row under the parent with a localized name label.
    public static DropdownOption Create(Transform parent, string name, string table, string entry)
    {
        var row = new GameObject(name);
        row.transform.SetParent(parent, false);
        var labelObject = new GameObject("Label");
        labelObject.transform.SetParent(row.transform, false);
        var label = labelObject.AddComponent<TextMeshProUGUI>();
        var localizer = labelObject.AddComponent<LocalizeStringEvent>();
        localizer.OnUpdateString.AddListener(text => label.text = text);
        localizer.StringReference = new LocalizedString(table, entry);
        localizer.RefreshString();
        var option = row.AddComponent<DropdownOption>();
        option.nameLabel = label;
        return option;
    }
}

// One row of the controls menu: the action's name and its binding.
public class ActionRebindOption : MonoBehaviour
{
    [SerializeField] LocalizeStringEvent localizedName;
    [SerializeField] TextMeshProUGUI nameLabel;
    public InputAction Action { get; private set; }
    public TextMeshProUGUI NameLabel => nameLabel;

    public static ActionRebindOption Create(Transform parent)
    {
        var row = new GameObject("Rebind Row");
        row.transform.SetParent(parent, false);
        var option = row.AddComponent<ActionRebindOption>();
        option.nameLabel = row.AddComponent<TextMeshProUGUI>();
        option.localizedName = row.AddComponent<LocalizeStringEvent>();
        var label = option.nameLabel;
        option.localizedName.OnUpdateString.AddListener(text => label.text = text);
        return option;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(InputAction action)
    {
        Action = action;
        localizedName.StringReference = new LocalizedString("Controls", action.name);
        if (localizedName.enabled) localizedName.RefreshString();
    }

    // The name shown for an action in prompts, from the controls table.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLocalizedBindingName(InputAction action) => new LocalizedString("Controls", action.name).GetLocalizedString();
}

public class SettingsMenu : MonoBehaviour
{
    public DropdownOption mouseInvertY;
    public Transform controlsRows;
    public readonly List<ActionRebindOption> RebindOptions = new List<ActionRebindOption>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var general = GameSettings.All.General;
        if (mouseInvertY)
        {
            mouseInvertY.valueWithoutNotify = general.InvertMouseY ? 0 : 1;
            var option = mouseInvertY;
            option.Initialize(() => general.InvertMouseY = option.value == 0);
        }
        if (PlayerInput.Controls == null || !controlsRows) return;
        foreach (var action in PlayerInput.Controls.Gameplay.Get())
        {
            var row = ActionRebindOption.Create(controlsRows);
            row.Initialize(action);
            RebindOptions.Add(row);
        }
    }

    // A menu with the general rows (mouse invert Y first) and a controls section.
    public static SettingsMenu Create()
    {
        var root = new GameObject("Settings Menu");
        var general = new GameObject("General");
        general.transform.SetParent(root.transform, false);
        var controls = new GameObject("Controls");
        controls.transform.SetParent(root.transform, false);
        var invert = DropdownOption.Create(general.transform, "Mouse Invert Y", "Settings", "Mouse Invert Y");
        DropdownOption.Create(general.transform, "Camera Shake", "Settings", "Camera Shake");
        var menu = root.AddComponent<SettingsMenu>();
        menu.mouseInvertY = invert;
        menu.controlsRows = controls.transform;
        return menu;
    }
}
