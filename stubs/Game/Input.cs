// Stand-in for the game's input: the generated GameControls (Gameplay map), PlayerInput and the ConditionalInputBuffer.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class GameControls : IDisposable
{
    public InputActionAsset asset { get; }
    readonly InputActionMap m_Gameplay;
    readonly InputAction m_Gameplay_Move, m_Gameplay_Look, m_Gameplay_Jump, m_Gameplay_Dive, m_Gameplay_Walk, m_Gameplay_UseItem, m_Gameplay_Aim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameControls()
    {
        asset = InputActionAsset.FromJson(@"{""name"":""GameControls"",""maps"":[{""name"":""Gameplay"",""id"":""5d1f3a8e-0c4b-4f7a-9a51-2e6b7c8d9e01"",""actions"":[
{""name"":""Move"",""type"":""Value"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c01"",""expectedControlType"":""Vector2"",""processors"":"""",""interactions"":"""",""initialStateCheck"":true},
{""name"":""Look"",""type"":""Value"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c02"",""expectedControlType"":""Vector2"",""processors"":"""",""interactions"":"""",""initialStateCheck"":true},
{""name"":""Jump"",""type"":""Button"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c03"",""expectedControlType"":""Button"",""processors"":"""",""interactions"":"""",""initialStateCheck"":false},
{""name"":""Dive"",""type"":""Button"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c04"",""expectedControlType"":""Button"",""processors"":"""",""interactions"":"""",""initialStateCheck"":false},
{""name"":""Walk"",""type"":""Button"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c05"",""expectedControlType"":""Button"",""processors"":"""",""interactions"":"""",""initialStateCheck"":false},
{""name"":""Use Item"",""type"":""Button"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c06"",""expectedControlType"":""Button"",""processors"":"""",""interactions"":"""",""initialStateCheck"":false},
{""name"":""Aim"",""type"":""Button"",""id"":""a1e0c7d2-3b4f-4a5e-8c6d-7e8f9a0b1c07"",""expectedControlType"":""Button"",""processors"":"""",""interactions"":"""",""initialStateCheck"":false}],
""bindings"":[
{""name"":""WASD"",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d01"",""path"":""2DVector"",""interactions"":"""",""processors"":"""",""groups"":"""",""action"":""Move"",""isComposite"":true,""isPartOfComposite"":false},
{""name"":""up"",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d02"",""path"":""<Keyboard>/w"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Move"",""isComposite"":false,""isPartOfComposite"":true},
{""name"":""down"",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d03"",""path"":""<Keyboard>/s"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Move"",""isComposite"":false,""isPartOfComposite"":true},
{""name"":""left"",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d04"",""path"":""<Keyboard>/a"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Move"",""isComposite"":false,""isPartOfComposite"":true},
{""name"":""right"",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d05"",""path"":""<Keyboard>/d"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Move"",""isComposite"":false,""isPartOfComposite"":true},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d06"",""path"":""<Gamepad>/leftStick"",""interactions"":"""",""processors"":"""",""groups"":""Gamepad"",""action"":""Move"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d07"",""path"":""<Mouse>/delta"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Look"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d08"",""path"":""<Gamepad>/rightStick"",""interactions"":"""",""processors"":"""",""groups"":""Gamepad"",""action"":""Look"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d09"",""path"":""<Keyboard>/space"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Jump"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d10"",""path"":""<Gamepad>/buttonSouth"",""interactions"":"""",""processors"":"""",""groups"":""Gamepad"",""action"":""Jump"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d11"",""path"":""<Keyboard>/e"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Dive"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d12"",""path"":""<Gamepad>/buttonEast"",""interactions"":"""",""processors"":"""",""groups"":""Gamepad"",""action"":""Dive"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""ccf7f00a-6f6f-48e2-ae17-965d01a33caf"",""path"":""<Keyboard>/leftShift"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Walk"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b68e4279-e3c8-4633-b944-49a83e1382d1"",""path"":""<Gamepad>/leftStickPress"",""interactions"":"""",""processors"":"""",""groups"":""Gamepad"",""action"":""Walk"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d13"",""path"":""<Mouse>/leftButton"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Use Item"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d14"",""path"":""<Gamepad>/rightTrigger"",""interactions"":"""",""processors"":"""",""groups"":""Gamepad"",""action"":""Use Item"",""isComposite"":false,""isPartOfComposite"":false},
{""name"":"""",""id"":""b2f1d8e3-4c5a-4b6f-9d7e-8f9a0b1c2d15"",""path"":""<Mouse>/rightButton"",""interactions"":"""",""processors"":"""",""groups"":""Keyboard Mouse"",""action"":""Aim"",""isComposite"":false,""isPartOfComposite"":false}]}],
""controlSchemes"":[{""name"":""Keyboard Mouse"",""bindingGroup"":""Keyboard Mouse"",""devices"":[{""devicePath"":""<Keyboard>"",""isOptional"":false,""isOR"":false},{""devicePath"":""<Mouse>"",""isOptional"":false,""isOR"":false}]},
{""name"":""Gamepad"",""bindingGroup"":""Gamepad"",""devices"":[{""devicePath"":""<Gamepad>"",""isOptional"":false,""isOR"":false}]}]}");
        m_Gameplay = asset.FindActionMap("Gameplay", throwIfNotFound: true);
        m_Gameplay_Move = m_Gameplay.FindAction("Move", throwIfNotFound: true);
        m_Gameplay_Look = m_Gameplay.FindAction("Look", throwIfNotFound: true);
        m_Gameplay_Jump = m_Gameplay.FindAction("Jump", throwIfNotFound: true);
        m_Gameplay_Dive = m_Gameplay.FindAction("Dive", throwIfNotFound: true);
        m_Gameplay_Walk = m_Gameplay.FindAction("Walk", throwIfNotFound: true);
        m_Gameplay_UseItem = m_Gameplay.FindAction("Use Item", throwIfNotFound: true);
        m_Gameplay_Aim = m_Gameplay.FindAction("Aim", throwIfNotFound: true);
    }

    public void Dispose() => UnityEngine.Object.Destroy(asset);
    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();
    public GameplayActions Gameplay => new GameplayActions(this);

    public struct GameplayActions
    {
        readonly GameControls m_Wrapper;
        public GameplayActions(GameControls wrapper) { m_Wrapper = wrapper; }
        public InputAction Move => m_Wrapper.m_Gameplay_Move;
        public InputAction Look => m_Wrapper.m_Gameplay_Look;
        public InputAction Jump => m_Wrapper.m_Gameplay_Jump;
        public InputAction Dive => m_Wrapper.m_Gameplay_Dive;
        public InputAction Walk => m_Wrapper.m_Gameplay_Walk;
        public InputAction UseItem => m_Wrapper.m_Gameplay_UseItem;
        public InputAction Aim => m_Wrapper.m_Gameplay_Aim;
        public InputActionMap Get() => m_Wrapper.m_Gameplay;
        public void Enable() => Get().Enable();
        public void Disable() => Get().Disable();
        public bool enabled => Get().enabled;
    }
}

// Holds a press for a short window and acts on it as soon as the action is possible.
public class ConditionalInputBuffer
{
    readonly Func<bool> tryPerform;
    readonly float window;
    double activatedAt;
    public bool IsActive { get; private set; }

    public ConditionalInputBuffer(Func<bool> tryPerform, float window = 0.15f) { this.tryPerform = tryPerform; this.window = window; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(InputAction.CallbackContext context)
    {
        IsActive = true;
        activatedAt = Time.timeAsDouble;
        Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cancel() => IsActive = false;

    public void Update()
    {
        if (!IsActive) return;
        if (Time.timeAsDouble - activatedAt > window) { IsActive = false; return; }
        if (tryPerform()) IsActive = false;
    }
}

// Reads the local player's controls and hands them to movement, inventory and camera.
public class PlayerInput : NetworkBehaviour
{
    public static GameControls Controls { get; private set; }
    PlayerInfo playerInfo;
    ConditionalInputBuffer jumpBuffer;

    public bool IsHoldingWalk => Controls != null && isLocalPlayer && Controls.Gameplay.Walk.IsPressed();

    void Awake()
    {
        playerInfo = GetComponent<PlayerInfo>();
        jumpBuffer = new ConditionalInputBuffer(() => playerInfo.Movement.TryTriggerJump());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartLocalPlayer()
    {
        if (!playerInfo) playerInfo = GetComponent<PlayerInfo>();
        Controls?.Disable();
        Controls = new GameControls();
        var gameplay = Controls.Gameplay;
        gameplay.Jump.performed += OnJump;
        gameplay.Dive.performed += Dive;
        gameplay.UseItem.performed += OnUseItem;
        Controls.Enable();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopLocalPlayer()
    {
        if (Controls == null) return;
        var gameplay = Controls.Gameplay;
        gameplay.Jump.performed -= OnJump;
        gameplay.Dive.performed -= Dive;
        gameplay.UseItem.performed -= OnUseItem;
        Controls.Disable();
    }

    void OnJump(InputAction.CallbackContext context) => jumpBuffer.Activate(context);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Dive(InputAction.CallbackContext context) => playerInfo.Movement.TryDive();

    void OnUseItem(InputAction.CallbackContext context) => playerInfo.Inventory.TryUseItem(false, out _);

    void Update()
    {
        if (!isLocalPlayer || Controls == null) return;
        CameraModuleController.Rotate(Controls.Gameplay.Look.ReadValue<Vector2>());
        if (playerInfo.Inventory) playerInfo.Inventory.AimRequested = Controls.Gameplay.Aim.IsPressed();
    }

    void FixedUpdate() { if (isLocalPlayer) jumpBuffer.Update(); }

    void LateUpdate() { if (isLocalPlayer) CameraModuleController.UpdateCurrent(); }

    void OnDestroy() { if (isLocalPlayer) OnStopLocalPlayer(); }
}
