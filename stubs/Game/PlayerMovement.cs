// Stand-in for the game's PlayerMovement: grounding ray, stock walking and drag, jumps, dives, knockouts, respawns, carts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class PlayerMovement : NetworkBehaviour
{
    const MethodImplOptions Keep = MethodImplOptions.NoInlining;

    PlayerInfo info;
    CapsuleCollider uprightCollider, divingCollider, hittableCollider;
    CapsuleCollider jumboBurgerGiantPlayerCollisionCollider;
    CapsuleColliderSettings uprightColliderDefaultSettings, divingColliderDefaultSettings, hittableColliderDefaultSettings;
    CapsuleColliderSettings jumboBurgerGiantPlayerCollisionColliderDefaultSettings;

    float speed;
    bool turningOnADime;
    bool movementSuppressedUntilInputReleased;
    float targetYaw;
    bool lastUngroundedDueToJumpPad;
    Vector3 worldMoveVector3d;
    bool isGroundedAtAll;
    double groundingLockedUntil;

    DivingState divingState;
    DiveType diveType;
    KnockoutState knockoutState;
    double knockoutStateTimestamp;
    RespawnState respawnState;
    double respawnAt;
    Vector3 respawnPosition;
    Quaternion respawnRotation = Quaternion.identity;
    readonly Dictionary<StatusEffect, double> statusEffectEnds = new Dictionary<StatusEffect, double>();

    public PlayerInfo PlayerInfo => info ? info : info = GetComponent<PlayerInfo>();
    public CapsuleCollider UprightCollider => uprightCollider;
    public CapsuleCollider DivingCollider => divingCollider;
    public CapsuleCollider HittableCollider => hittableCollider;

    public bool IsGrounded { get; private set; }
    public PlayerGroundData GroundData { get; private set; }
    public GroundTerrainType GroundTerrainType { get; private set; }
    public TerrainLayer GroundTerrainDominantGlobalLayer { get; private set; }
    public bool IsInSpringBootsJump { get; private set; }
    public bool IsVisible { get; set; } = true;
    public bool IsWadingInWater { get; set; }
    public bool IsDrowning { get; set; }
    public bool IsRespawningOrDrowning => respawnState == RespawnState.Respawning || IsDrowning;
    public bool IsKnockedOutOrRecovering => knockoutState != KnockoutState.None;
    public KnockoutState KnockoutState => knockoutState;
    public KnockoutImmunityStatus KnockoutImmunityStatus { get; private set; }
    public StatusEffect StatusEffects { get; private set; }
    public DivingState DivingState => divingState;
    public DiveType DiveType => diveType;
    public double DivingStateTimestamp { get; private set; }
    public int KnockoutsLanded { get; private set; }
    public Vector3 WorldMoveInput => worldMoveVector3d;
    public float Yaw => PlayerInfo.Rigidbody.rotation.eulerAngles.y;
    public Vector3 Velocity { get => PlayerInfo.Rigidbody.linearVelocity; private set => PlayerInfo.Rigidbody.linearVelocity = value; }

    /// <summary>
    /// These setters only assign the field. A Mirror SyncVar property of this kind also marks the
    /// value as changed, so that it is sent to clients. Here, nothing is flagged or sent over the
    /// network.
    /// </summary>
    public DiveType NetworkdiveType { get => diveType; [MethodImpl(Keep)] set => diveType = value; }
    public RespawnState NetworkrespawnState { get => respawnState; [MethodImpl(Keep)] set => respawnState = value; }

    static PlayerMovementSettings Settings => GameManager.PlayerMovementSettings;

    // Gives the player its colliders and keeps their shapes as the unscaled defaults.
    public void SetColliders(CapsuleCollider upright, CapsuleCollider diving, CapsuleCollider hittable, CapsuleCollider giant = null)
    {
        uprightCollider = upright; divingCollider = diving; hittableCollider = hittable;
        jumboBurgerGiantPlayerCollisionCollider = giant;
        uprightColliderDefaultSettings = Capture(upright);
        divingColliderDefaultSettings = Capture(diving);
        hittableColliderDefaultSettings = Capture(hittable);
        jumboBurgerGiantPlayerCollisionColliderDefaultSettings = Capture(giant);
        static CapsuleColliderSettings Capture(CapsuleCollider c) =>
            c ? new CapsuleColliderSettings(c.center, c.height, c.radius, c.direction) : default;
    }

    public override void OnStartLocalPlayer() { targetYaw = Yaw; }

    void OnDestroy() => OnWillBeDestroyed();

    [MethodImpl(Keep)]
    public void OnWillBeDestroyed() { IsVisible = false; }

    [MethodImpl(Keep)]
    public void Update()
    {
        if (PlayerInfo.AnimatorIo) PlayerInfo.AnimatorIo.WriteLocomotion(this);
    }

    [MethodImpl(Keep)]
    public void LateUpdate()
    {
        if (hittableCollider && uprightCollider) hittableCollider.enabled = IsVisible && !IsRespawningOrDrowning;
    }

    // One physics step of the local player: ground check, dive, input, ordinary movement, turning and gravity.
    [MethodImpl(Keep)]
    public void FixedUpdate()
    {
        // Other clients' players only follow the ground under them; their pose comes from the network.
        if (!isLocalPlayer) { UpdateGroundingState(true); return; }
        var body = PlayerInfo.Rigidbody;
        UpdateTimedStates();
        if (PlayerInfo.ActiveGolfCartSeat.IsValid()) { FollowCartSeat(); return; }
        if (body.isKinematic) return;
        UpdateGroundingState(false);
        UpdateDivingState();
        UpdateMoveInput();
        if (divingState == DivingState.NotDiving)
        {
            ApplyMovement();
            ApplyHorizontalDrag();
        }
        ApplyRotation();
        ApplyGravity();
        if (PlayerInfo.AsEntity) PlayerInfo.AsEntity.NetworkRigidbody.velocity = body.linearVelocity;
    }

    bool CanMove() =>
        !IsKnockedOutOrRecovering && !IsRespawningOrDrowning && IsVisible && divingState == DivingState.NotDiving
        && !PlayerInfo.ActiveGolfCartSeat.IsValid() && PlayerInfo.AsHittable.FrozenState != FrozenState.Frozen
        && !PlayerInfo.AsGolfer.IsSwinging && !PlayerInfo.AsSpectator.IsSpectating;

    void UpdateMoveInput()
    {
        var controls = PlayerInput.Controls;
        Vector2 move = controls != null ? controls.Gameplay.Move.ReadValue<Vector2>() : Vector2.zero;
        if (movementSuppressedUntilInputReleased)
        {
            if (move.sqrMagnitude < 0.01f) movementSuppressedUntilInputReleased = false;
            else move = Vector2.zero;
        }
        if (move.sqrMagnitude > 1f) move.Normalize();
        float yaw = CameraModuleController.CurrentModule != null ? CameraModuleController.CurrentModule.Yaw : Yaw;
        worldMoveVector3d = Quaternion.Euler(0f, yaw, 0f) * new Vector3(move.x, 0f, move.y);
        if (IsGrounded && PlayerInfo.Input && PlayerInfo.Input.IsHoldingWalk) worldMoveVector3d *= Settings.WalkSpeedFactor;
        var flat = Velocity; flat.y = 0f;
        turningOnADime = IsGrounded && worldMoveVector3d.sqrMagnitude > 0.01f && flat.sqrMagnitude > 1f
            && Vector3.Dot(flat.normalized, worldMoveVector3d.normalized) < -0.5f;
        if (worldMoveVector3d.sqrMagnitude > 1e-4f && CanMove())
            targetYaw = Mathf.Atan2(worldMoveVector3d.x, worldMoveVector3d.z) * Mathf.Rad2Deg;
    }

    void UpdateMovementSpeed()
    {
        var items = GameManager.ItemSettings;
        speed = Settings.DefaultMoveSpeed * MatchSetupRules.GetValue(MatchSetupRules.Rule.SpeedLevel);
        if (PlayerInfo.IsInJumboBurgerGiantForm) speed *= items.JumboBurgerGiantFormSpeedBoostFactor;
        if (PlayerInfo.IsSmokeBombInvisibilityActive) speed *= items.SmokeBombSpeedBoostFactor;
        if (StatusEffects.HasEffect(StatusEffect.CoffeeSpeedup) || StatusEffects.HasEffect(StatusEffect.SpeedBoost)) speed *= Settings.SpeedBoostSpeedFactor;
        if (PlayerInfo.AsHittable.FrozenState == FrozenState.Melting) speed *= items.FreezeBombChillMovementSpeedFactor;
        if (turningOnADime) speed *= Settings.TurnOnADimeSpeedFactor;
    }

    // Accelerates the horizontal velocity toward the input times the move speed.
    void ApplyMovement()
    {
        UpdateMovementSpeed();
        var wish = CanMove() ? worldMoveVector3d : Vector3.zero;
        if (wish.sqrMagnitude < 1e-6f) return;
        var v = Velocity;
        var flat = new Vector3(v.x, 0f, v.z);
        float acceleration = IsGrounded ? Settings.GroundAcceleration : Settings.AirAcceleration;
        flat = Vector3.MoveTowards(flat, wish * speed, acceleration * Time.fixedDeltaTime);
        Velocity = new Vector3(flat.x, v.y, flat.z);
    }

    // Takes off horizontal speed beyond what the input asks for.
    void ApplyHorizontalDrag()
    {
        float drag = IsGrounded ? Settings.GroundDrag : Settings.AirDrag;
        float wanted = CanMove() ? worldMoveVector3d.magnitude * speed : 0f;
        if (IsGrounded && GroundTerrainType != GroundTerrainType.None
            && TerrainManager.Settings.LayerSettings.TryGetValue(GroundTerrainDominantGlobalLayer, out var layer) && layer.DoesOverridePlayerDrag)
        {
            drag = layer.PlayerDrag;
            wanted *= 0.5f;
        }
        var v = Velocity;
        var flat = new Vector3(v.x, 0f, v.z);
        float current = flat.magnitude;
        if (current <= wanted || current < 1e-6f) return;
        flat *= Mathf.Max(wanted, current - drag * Time.fixedDeltaTime) / current;
        Velocity = new Vector3(flat.x, v.y, flat.z);
    }

    [MethodImpl(Keep)]
    public void ApplyRotation()
    {
        if (divingState != DivingState.NotDiving || !CanMove()) return;
        var body = PlayerInfo.Rigidbody;
        body.MoveRotation(Quaternion.RotateTowards(body.rotation, Quaternion.Euler(0f, targetYaw, 0f),
            Settings.RotationDegreesPerSecond * Time.fixedDeltaTime));
    }

    float GetBaseGravitySpeedDelta() => Physics.gravity.y * Settings.BaseGravityFactor * Time.fixedDeltaTime;

    // Gravity on the ground only presses into the ground, so standing on a slope does not slide.
    void ApplyGravity()
    {
        var delta = Vector3.up * GetBaseGravitySpeedDelta();
        if (IsGrounded) delta = GroundData.normal * Vector3.Dot(delta, GroundData.normal);
        Velocity += delta;
    }

    bool TryFindGround(float additionalGroundCheckDistance, out RaycastHit groundingRayHitInfo, out Vector3 contactPoint)
    {
        float lift = 0.5f * GetEffectiveCharacterScale();
        var origin = PlayerInfo.Rigidbody.position + Vector3.up * lift;
        float reach = lift + Settings.GroundCheckDistance + additionalGroundCheckDistance;
        if (Physics.Raycast(origin, Vector3.down, out groundingRayHitInfo, reach, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore))
        {
            contactPoint = groundingRayHitInfo.point;
            return true;
        }
        contactPoint = default;
        return false;
    }

    [MethodImpl(Keep)]
    public void UpdateGroundingState(bool suppressLandingAnimation = false)
    {
        bool was = IsGrounded;
        bool found = false;
        if (Time.fixedTimeAsDouble >= groundingLockedUntil
            && TryFindGround(was ? Settings.GroundStickDistance : 0f, out var hit, out var contact))
        {
            var relative = Velocity - (hit.rigidbody ? hit.rigidbody.GetPointVelocity(hit.point) : Vector3.zero);
            found = Vector3.Angle(Vector3.up, hit.normal) <= Settings.UngroundableGroundPitchThreshold
                && (was || Vector3.Dot(relative, hit.normal) <= 1f);
            if (found)
            {
                GroundData = new PlayerGroundData { point = contact, normal = hit.normal, collider = hit.collider, rigidbody = hit.rigidbody, hasRigidbody = hit.rigidbody };
                if (PhysicsManager.TerrainAdditionPerColliderId.TryGetValue(hit.collider.GetInstanceID(), out var addition))
                { GroundTerrainType = GroundTerrainType.TerrainAddition; GroundTerrainDominantGlobalLayer = addition.GetEffectiveTerrainLayer(hit.normal); }
                else if (TerrainManager.TryGetLayer(hit.collider, out var layer))
                { GroundTerrainType = GroundTerrainType.Terrain; GroundTerrainDominantGlobalLayer = layer; }
                else if (hit.collider is TerrainCollider)
                { GroundTerrainType = GroundTerrainType.Terrain; GroundTerrainDominantGlobalLayer = TerrainLayer.Grass; }
                else GroundTerrainType = GroundTerrainType.None;
            }
        }
        IsGrounded = found;
        if (!found) GroundTerrainType = GroundTerrainType.None;
        else if (!was)
        {
            lastUngroundedDueToJumpPad = false;
            if (IsInSpringBootsJump) SetIsInSpringBootsJump(false, true);
            if (!suppressLandingAnimation && PlayerInfo.AnimatorIo) PlayerInfo.AnimatorIo.PlayLanding();
        }
        UpdateIsGroundedAtAll();
    }

    [MethodImpl(Keep)]
    public void UpdateIsGroundedAtAll() { isGroundedAtAll = IsGrounded; }

    [MethodImpl(Keep)]
    public void Unground(bool fromJumpPad = false)
    {
        IsGrounded = false;
        isGroundedAtAll = false;
        lastUngroundedDueToJumpPad = fromJumpPad;
        GroundTerrainType = GroundTerrainType.None;
        groundingLockedUntil = Time.fixedTimeAsDouble + Settings.UngroundedGroundingLockout;
    }

    // A jump pad throws the player with the given velocity.
    public void LaunchFromJumpPad(Vector3 velocity)
    {
        if (divingState != DivingState.NotDiving) SetDivingState(DivingState.NotDiving);
        Velocity = velocity;
        Unground(true);
    }

    bool CanJump() => IsGrounded && CanMove();

    [MethodImpl(Keep)]
    public bool TryTriggerJump()
    {
        if (!CanJump()) return false;
        TriggerJumpInternal(false);
        return true;
    }

    // The jump uses the equipped spring boots when it can, otherwise it is an ordinary jump.
    void TriggerJumpInternal(bool ignoreSpringBoots)
    {
        if (!ignoreSpringBoots && PlayerInfo.Inventory && PlayerInfo.Inventory.TryUseSpringBoots()) return;
        bool giant = PlayerInfo.IsInJumboBurgerGiantForm;
        var v = Velocity;
        v.y = Mathf.Max(v.y, 0f) + (giant ? GameManager.ItemSettings.JumboBurgerGiantFormJumpUpwardsSpeed : Settings.JumpUpwardsSpeed);
        Velocity = v;
        Unground();
        if (PlayerInfo.AnimatorIo) PlayerInfo.AnimatorIo.BeginJump(JumpType.Regular);
        if (PlayerInfo.PlayerAudio) PlayerInfo.PlayerAudio.PlayJumpForAllClients(giant);
    }

    internal void BeginSpringBootsJump()
    {
        var v = Velocity;
        v.y = GameManager.ItemSettings.SpringBootsJumpUpwardsSpeed;
        Velocity = v;
        SetIsInSpringBootsJump(true, false);
        Unground();
        if (PlayerInfo.AnimatorIo) PlayerInfo.AnimatorIo.BeginJump(JumpType.SpringBoots);
    }

    void SetIsInSpringBootsJump(bool isInSpringBootsJump, bool landed) { IsInSpringBootsJump = isInSpringBootsJump; }

    [MethodImpl(Keep)]
    public bool TryDive() => TryDiveInternal(DiveType.Normal, false);

    internal bool TryDiveWithItem(DiveType type) => TryDiveInternal(type, false);

    bool TryDiveInternal(DiveType type, bool fromGolfCart)
    {
        if (divingState != DivingState.NotDiving || IsKnockedOutOrRecovering || IsRespawningOrDrowning || !IsVisible
            || PlayerInfo.AsHittable.FrozenState == FrozenState.Frozen || (!fromGolfCart && !CanMove())) return false;
        var items = GameManager.ItemSettings;
        var heading = worldMoveVector3d.sqrMagnitude > 1e-4f ? worldMoveVector3d.normalized : Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
        float forward = type == DiveType.Rocket ? items.RocketDiveHorizontalSpeed : type == DiveType.ElephantGun ? -items.ElephantGunRecoilSpeed : Settings.DiveHorizontalSpeed;
        float up = type == DiveType.Rocket ? items.RocketDiveUpwardsSpeed : Settings.DiveUpwardsSpeed;
        NetworkdiveType = type;
        SetDivingState(DivingState.ActiveAndControllable);
        var v = Velocity;
        var flat = new Vector3(v.x, 0f, v.z);
        flat = heading * (forward >= 0f ? Mathf.Max(forward, Vector3.Dot(flat, heading)) : forward);
        Velocity = new Vector3(flat.x, Mathf.Max(v.y, 0f) + up, flat.z);
        if (forward >= 0f) PlayerInfo.Rigidbody.rotation = Quaternion.LookRotation(heading);
        Unground();
        return true;
    }

    void SetDivingState(DivingState state)
    {
        if (divingState != state) DivingStateTimestamp = Time.timeAsDouble;
        divingState = state;
        if (state == DivingState.NotDiving) diveType = DiveType.Normal;
        if (uprightCollider) uprightCollider.enabled = state == DivingState.NotDiving;
        if (divingCollider) divingCollider.enabled = state != DivingState.NotDiving;
        if (isLocalPlayer && PlayerInfo.Inventory)
        {
            PlayerInfo.Inventory.LocalPlayerInformDivingStateChanged();
            PlayerInfo.Inventory.LocalPlayerUpdateIsEquipmentForceHidden();
        }
    }

    // Lands a dive on ground contact, damps it in the air, and ends the landing after a while.
    [MethodImpl(Keep)]
    void UpdateDivingState()
    {
        var v = Velocity;
        var flat = new Vector3(v.x, 0f, v.z);
        float dt = Time.fixedDeltaTime;
        if (divingState == DivingState.ActiveAndControllable)
        {
            if (IsGrounded) { SetDivingState(DivingState.Landing); return; }
            flat *= Mathf.Max(0f, 1f - Settings.DivingAirLinearDamping * dt);
        }
        else if (divingState == DivingState.Landing)
        {
            if (IsGrounded) flat = Vector3.MoveTowards(flat, Vector3.zero, Settings.DiveLandingDrag * dt);
            if (Time.timeAsDouble - DivingStateTimestamp >= Settings.DiveLandingDuration) { SetDivingState(DivingState.NotDiving); return; }
        }
        else return;
        Velocity = new Vector3(flat.x, v.y, flat.z);
    }

    void SetKnockOutState(KnockoutState state)
    {
        var previous = knockoutState;
        knockoutState = state;
        knockoutStateTimestamp = Time.timeAsDouble;
        if (state == KnockoutState.KnockedOut)
        {
            if (divingState != DivingState.NotDiving) SetDivingState(DivingState.NotDiving);
            movementSuppressedUntilInputReleased = true;
        }
        // Leaving a knockout early gives immunity with no colour of its own.
        if (state == KnockoutState.None && previous != KnockoutState.None)
            KnockoutImmunityStatus = new KnockoutImmunityStatus { hasImmunity = true, endTime = Time.timeAsDouble + Settings.KnockoutImmunityDuration,
                color = previous == KnockoutState.Recovering ? KnockOutVfxColor.White : KnockOutVfxColor.Invalid };
    }

    void CancelKnockoutImmunity() { KnockoutImmunityStatus = default; }

    public bool KnockOut()
    {
        if (IsKnockedOutOrRecovering || KnockoutImmunityStatus.hasImmunity || PlayerInfo.ActiveGolfCartSeat.IsValid()) return false;
        SetKnockOutState(KnockoutState.KnockedOut);
        return true;
    }

    /// <summary>
    /// Calling this runs the body at once on this same instance and sends nothing over the network.
    /// A Mirror client RPC called on the server is instead sent to the clients and runs there.
    /// </summary>
    public void RpcInformKnockedOutOtherPlayer(PlayerInfo knockedOutPlayer, bool addSpeedBoost) =>
        UserCode_RpcInformKnockedOutOtherPlayer__PlayerInfo__Boolean(knockedOutPlayer, addSpeedBoost);

    [MethodImpl(Keep)]
    public void UserCode_RpcInformKnockedOutOtherPlayer__PlayerInfo__Boolean(PlayerInfo knockedOutPlayer, bool addSpeedBoost)
    {
        KnockoutsLanded++;
        if (addSpeedBoost) AddStatusEffect(StatusEffect.SpeedBoost);
    }

    [MethodImpl(Keep)]
    public void AddStatusEffect(StatusEffect statusEffect)
    {
        StatusEffects |= statusEffect;
        statusEffectEnds[statusEffect] = Time.timeAsDouble + Settings.SpeedBoostDuration;
    }

    // Starts a respawn; the player reappears at the position after the respawn time.
    public void Respawn(Vector3 position, Quaternion rotation)
    {
        respawnPosition = position; respawnRotation = rotation;
        respawnAt = Time.timeAsDouble + Settings.RespawnDuration;
        NetworkrespawnState = RespawnState.Respawning;
    }

    void UpdateTimedStates()
    {
        double now = Time.timeAsDouble;
        if (knockoutState == KnockoutState.KnockedOut && now - knockoutStateTimestamp >= Settings.KnockoutDuration) SetKnockOutState(KnockoutState.Recovering);
        else if (knockoutState == KnockoutState.Recovering && now - knockoutStateTimestamp >= Settings.KnockoutRecoveryDuration) SetKnockOutState(KnockoutState.None);
        if (KnockoutImmunityStatus.hasImmunity && now >= KnockoutImmunityStatus.endTime) CancelKnockoutImmunity();
        foreach (var effect in new List<StatusEffect>(statusEffectEnds.Keys))
            if (now >= statusEffectEnds[effect]) { statusEffectEnds.Remove(effect); StatusEffects &= ~effect; }
        if (respawnState == RespawnState.Respawning && now >= respawnAt)
        {
            if (divingState != DivingState.NotDiving) SetDivingState(DivingState.NotDiving);
            if (knockoutState != KnockoutState.None) SetKnockOutState(KnockoutState.None);
            Teleport(respawnPosition, respawnRotation);
            NetworkrespawnState = RespawnState.Respawned;
        }
    }

    [MethodImpl(Keep)]
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        var body = PlayerInfo.Rigidbody;
        body.position = position; body.rotation = rotation;
        transform.SetPositionAndRotation(position, rotation);
        body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        targetYaw = rotation.eulerAngles.y;
        IsGrounded = false;
        groundingLockedUntil = 0;
        UpdateGroundingState(true);
    }

    public float GetEffectiveCharacterScale() => PlayerInfo.IsInJumboBurgerGiantForm ? GameManager.ItemSettings.JumboBurgerGiantFormScale : 1f;

    [MethodImpl(Keep)]
    public void ApplyCharacterScale()
    {
        float scale = GetEffectiveCharacterScale();
        if (uprightCollider) { uprightCollider.transform.localRotation = Quaternion.identity; uprightColliderDefaultSettings.Scale(scale).ApplyTo(uprightCollider); }
        if (divingCollider) divingColliderDefaultSettings.Scale(scale).ApplyTo(divingCollider);
        if (hittableCollider) hittableColliderDefaultSettings.Scale(scale).ApplyTo(hittableCollider);
        if (jumboBurgerGiantPlayerCollisionCollider) jumboBurgerGiantPlayerCollisionColliderDefaultSettings.Scale(scale).ApplyTo(jumboBurgerGiantPlayerCollisionCollider);
    }

    [MethodImpl(Keep)]
    internal void OnLocalPlayerFrozenStateChanged()
    {
        if (PlayerInfo.AsHittable.FrozenState != FrozenState.Frozen) return;
        if (divingState != DivingState.NotDiving) SetDivingState(DivingState.NotDiving);
        Velocity = new Vector3(0f, Mathf.Min(0f, Velocity.y), 0f);
    }

    [MethodImpl(Keep)]
    public void InformEnteredGolfCart()
    {
        if (divingState != DivingState.NotDiving) SetDivingState(DivingState.NotDiving);
        IsGrounded = false; isGroundedAtAll = false;
        var body = PlayerInfo.Rigidbody;
        body.linearVelocity = Vector3.zero;
        body.isKinematic = true;
        if (uprightCollider) uprightCollider.enabled = false;
    }

    // Leaving the cart by the player's own choice jumps out into a dive.
    [MethodImpl(Keep)]
    public void InformLocalPlayerExitedGolfCart(GolfCartExitType exitType)
    {
        var seat = PlayerInfo.ActiveGolfCartSeat;
        PlayerInfo.ActiveGolfCartSeat = default;
        var body = PlayerInfo.Rigidbody;
        body.isKinematic = false;
        if (uprightCollider) uprightCollider.enabled = true;
        body.linearVelocity = seat.cart ? seat.cart.Velocity : Vector3.zero;
        if (exitType == GolfCartExitType.UserInteracted) TryDiveInternal(DiveType.Normal, true);
    }

    void FollowCartSeat()
    {
        var seat = PlayerInfo.ActiveGolfCartSeat;
        var pose = seat.cart.GetSeatPose(seat.seat);
        var body = PlayerInfo.Rigidbody;
        body.position = pose.position; body.rotation = pose.rotation;
        transform.SetPositionAndRotation(pose.position, pose.rotation);
    }
}
