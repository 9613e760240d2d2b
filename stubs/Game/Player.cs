// Stand-in for the game's player components: PlayerInfo, PlayerId, PlayerGolfer, Hittable, spectator, entity, audio, animator I/O.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Epic.OnlineServices;
using Mirror;
using UnityEngine;

public class PlayerInfo : NetworkBehaviour
{
    PlayerMovement movement; PlayerInventory inventory; PlayerGolfer golfer; Hittable hittable; PlayerSpectator spectator;
    Entity entity; PlayerInput input; PlayerAnimatorIo animatorIo; PlayerAudio audioOut; PlayerId playerId; Rigidbody body;

    public PlayerMovement Movement => movement ? movement : movement = GetComponent<PlayerMovement>();
    public PlayerInventory Inventory => inventory ? inventory : inventory = GetComponent<PlayerInventory>();
    public PlayerGolfer AsGolfer => golfer ? golfer : golfer = GetComponent<PlayerGolfer>();
    public Hittable AsHittable => hittable ? hittable : hittable = GetComponent<Hittable>();
    public PlayerSpectator AsSpectator => spectator ? spectator : spectator = GetComponent<PlayerSpectator>();
    public Entity AsEntity => entity ? entity : entity = GetComponent<Entity>();
    public PlayerInput Input => input ? input : input = GetComponent<PlayerInput>();
    public PlayerAnimatorIo AnimatorIo => animatorIo ? animatorIo : animatorIo = GetComponent<PlayerAnimatorIo>();
    public PlayerAudio PlayerAudio => audioOut ? audioOut : audioOut = GetComponent<PlayerAudio>();
    public PlayerId PlayerId => playerId ? playerId : playerId = GetComponent<PlayerId>();
    public Rigidbody Rigidbody => body ? body : body = GetComponent<Rigidbody>();

    public Transform BonesParent, HipBone, Spine1Bone, ChestBone, HeadBone, LeftToeBone, RightToeBone;
    public GolfCartSeat ActiveGolfCartSeat { get; set; }
    public bool IsInJumboBurgerGiantForm { get; private set; }
    public bool IsSmokeBombInvisibilityActive { get; set; }
    public ItemType NetworkedEquippedItem { get; set; }
    public ItemUse NetworkedCurrentItemUse { get; set; }
    public bool NetworkedEquippedItemResetDueToFinishedItemUse { get; set; }

    public override void OnStartLocalPlayer() => GameManager.SetLocalPlayer(this);
    public override void OnStopLocalPlayer() { if (GameManager.LocalPlayerInfo == this) GameManager.SetLocalPlayer(null); }
    void OnDestroy() => GameManager.Forget(this);
}

public class PlayerId : MonoBehaviour
{
    public string PlayerName = "Player";
    public ulong Guid;
    public ProductUserId EosProductUserId;
    public bool HasCommunicationSanction;
}

public class PlayerGolfer : MonoBehaviour
{
    PlayerInfo info;
    public PlayerInfo PlayerInfo => info ? info : info = GetComponent<PlayerInfo>();
    public bool IsAimingSwing { get; set; }
    public bool IsChargingSwing { get; set; }
    public bool IsSwinging { get; set; }
    public bool IsMatchResolved { get; set; }
    public bool CanRotate() => !IsSwinging && !IsChargingSwing;
    public bool CanInterruptSwing() => !IsSwinging;
    public bool IsAimingSwingNetworked() => IsAimingSwing;
}

// Anything that can be hit: players, balls, dummies. A player's freeze state lives here.
public class Hittable : MonoBehaviour
{
    public FrozenState FrozenState { get; private set; }
    public PlayerGolfer ResponsibleSwingProjectilePlayer { get; set; }

    public void SetFrozenState(FrozenState state)
    {
        if (FrozenState == state) return;
        FrozenState = state;
        var movement = GetComponent<PlayerMovement>();
        if (movement && movement.isLocalPlayer) movement.OnLocalPlayerFrozenStateChanged();
    }
}

public class PlayerSpectator : MonoBehaviour
{
    public bool IsSpectating { get; set; }
}

// The networked body of an object; remote players read their velocity from it.
public class Entity : MonoBehaviour
{
    NetworkRigidbody networkRigidbody;
    public NetworkRigidbody NetworkRigidbody => networkRigidbody ? networkRigidbody : networkRigidbody = GetComponent<NetworkRigidbody>() ?? gameObject.AddComponent<NetworkRigidbody>();
}

public class NetworkRigidbody : MonoBehaviour
{
    public Vector3 velocity;
}

public class PlayerAudio : MonoBehaviour
{
    public readonly List<string> Played = new List<string>();
    public void PlayJumpForAllClients(bool isGiant) => Played.Add(isGiant ? "GiantJump" : "Jump");
}

// Feeds the player's state into its animator.
public class PlayerAnimatorIo : MonoBehaviour
{
    public static readonly int emoteHash = Animator.StringToHash("Emote");
    public static readonly int victoryDanceHash = Animator.StringToHash("Victory dance");
    public static readonly int lossAnimationHash = Animator.StringToHash("Loss animation");
    static readonly int inputMagnitude = Animator.StringToHash("Input magnitude"), inputRight = Animator.StringToHash("Smooth input right"),
        inputForward = Animator.StringToHash("Smooth input forward"), horizontalSpeed = Animator.StringToHash("Smoothed horizontal speed"),
        localYaw = Animator.StringToHash("Movement local yaw"), strafe = Animator.StringToHash("Strafe strength"),
        grounded = Animator.StringToHash("Is grounded"), jump = Animator.StringToHash("Jump"), jumpType = Animator.StringToHash("Jump type"),
        land = Animator.StringToHash("Land");

    Animator animator;
    PlayerInfo playerInfo;
    public JumpType LastJumpType { get; private set; }
    public int Jumps { get; private set; }
    public int Landings { get; private set; }
    public Animator Animator => Ensure() ? animator : null;

    void Awake() => Ensure();
    bool Ensure()
    {
        if (!animator) animator = GetComponentInChildren<Animator>();
        if (!playerInfo) playerInfo = GetComponent<PlayerInfo>();
        return animator;
    }

    // Writes the locomotion floats from the movement input and velocity.
    public void WriteLocomotion(PlayerMovement movement)
    {
        if (!Ensure()) return;
        var input = Quaternion.Inverse(movement.transform.rotation) * movement.WorldMoveInput;
        var velocity = movement.PlayerInfo.Rigidbody.linearVelocity;
        float flat = new Vector2(velocity.x, velocity.z).magnitude;
        animator.SetFloat(inputMagnitude, movement.WorldMoveInput.magnitude);
        animator.SetFloat(inputRight, input.x);
        animator.SetFloat(inputForward, input.z);
        animator.SetFloat(horizontalSpeed, flat);
        animator.SetFloat(localYaw, flat > 0.1f ? Vector3.SignedAngle(movement.transform.forward, new Vector3(velocity.x, 0f, velocity.z), Vector3.up) : 0f);
        animator.SetFloat(strafe, Mathf.Abs(input.x));
    }

    public void BeginJump(JumpType type)
    {
        LastJumpType = type; Jumps++;
        if (!Ensure()) return;
        animator.SetInteger(jumpType, (int)type);
        animator.SetTrigger(jump);
    }

    public void PlayLanding()
    {
        Landings++;
        if (Ensure()) animator.SetTrigger(land);
    }

    void LateUpdate() { Ensure(); OnPreLateBUpdate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnPreLateBUpdate()
    {
        if (!Ensure() || !playerInfo || !playerInfo.Movement) return;
        animator.SetBool(grounded, playerInfo.Movement.IsGrounded);
    }
}
