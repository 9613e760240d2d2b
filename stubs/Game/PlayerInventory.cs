// Stand-in for the game's PlayerInventory: slots, the equipped item, item use and aim, spring boots, flash camera, golf carts.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class PlayerInventory : NetworkBehaviour
{
    const MethodImplOptions Keep = MethodImplOptions.NoInlining;

    PlayerInfo info;
    GolfCartInfo reservedGolfCart;
    double itemUseEndsAt;
    public readonly List<InventorySlot> slots = new List<InventorySlot>();

    public PlayerInfo PlayerInfo => info ? info : info = GetComponent<PlayerInfo>();
    public int EquippedItemIndex { get; private set; } = -1;
    public bool IsUsingItemAtAll { get; private set; }
    public bool IsAimingItem { get; private set; }
    public bool IsUsingSpringBoots { get; private set; }
    public bool IsEquipmentForceHidden { get; private set; }
    public bool IsWaitingToEnterPlacedGolfCart { get; private set; }
    public GolfCartInfo ReservedGolfCart => reservedGolfCart;
    // Set while the aim input is held.
    public bool AimRequested { get; set; }
    public int ItemUses { get; private set; }

    public int AddItem(ItemType type, int uses = 1)
    {
        slots.Add(new InventorySlot(type, uses));
        if (EquippedItemIndex < 0) Equip(slots.Count - 1);
        return slots.Count - 1;
    }

    public void Equip(int index)
    {
        EquippedItemIndex = index >= 0 && index < slots.Count ? index : -1;
        PlayerInfo.NetworkedEquippedItem = GetEffectivelyEquippedItem(true);
        CancelItemUse();
    }

    InventorySlot GetEffectiveSlot(int index) => index >= 0 && index < slots.Count ? slots[index] : new InventorySlot(ItemType.Unarmed, 0);

    public ItemType GetEffectivelyEquippedItem(bool considerPromotion) => GetEffectiveSlot(EquippedItemIndex).itemType;

    public ulong GetEquippedItemUseHash() => GetEffectiveSlot(EquippedItemIndex).GetUsageValidationHash(-1);

    public bool IsAimingItemNetworked() => PlayerInfo.NetworkedCurrentItemUse == ItemUse.Aiming;

    static bool IsAimable(ItemType item) => item == ItemType.Boomstick || item == ItemType.ElephantGun || item == ItemType.RocketLauncher
        || item == ItemType.Crossbow || item == ItemType.FlashCamera || item == ItemType.SnowShovel || item == ItemType.BallScanner
        || item == ItemType.GolfCart || item == ItemType.Ramps;

    void Update()
    {
        if (IsUsingItemAtAll && Time.timeAsDouble >= itemUseEndsAt) { IsUsingItemAtAll = false; PlayerInfo.NetworkedEquippedItemResetDueToFinishedItemUse = true; }
        UpdateIsAimingItem();
        PlayerInfo.NetworkedCurrentItemUse = IsUsingItemAtAll ? ItemUse.Using : IsAimingItem ? ItemUse.Aiming : ItemUse.None;
    }

    void UpdateIsAimingItem()
    {
        IsAimingItem = ShouldAim();
        bool ShouldAim() => AimRequested && IsAimable(GetEffectivelyEquippedItem(true))
            && PlayerInfo.Movement.DivingState == DivingState.NotDiving && !PlayerInfo.Movement.IsKnockedOutOrRecovering;
    }

    public bool CanUseEquippedItem()
    {
        var movement = PlayerInfo.Movement;
        if (movement.IsKnockedOutOrRecovering || movement.IsRespawningOrDrowning || PlayerInfo.ActiveGolfCartSeat.IsValid()) return false;
        var slot = GetEffectiveSlot(EquippedItemIndex);
        return slot.itemType != ItemType.Unarmed && slot.remainingUses > 0 && !IsUsingItemAtAll
            && movement.DivingState == DivingState.NotDiving;
    }

    public void LocalPlayerInformDivingStateChanged()
    {
        if (PlayerInfo.Movement.DivingState != DivingState.NotDiving) { CancelItemUse(); IsAimingItem = false; }
    }

    public void LocalPlayerUpdateIsEquipmentForceHidden()
    {
        IsEquipmentForceHidden = ShouldBeHidden();
        bool ShouldBeHidden() => PlayerInfo.Movement.DivingState != DivingState.NotDiving || PlayerInfo.ActiveGolfCartSeat.IsValid();
    }

    void CancelItemUse() { IsUsingItemAtAll = false; }

    void ConsumeUse(int index, ulong hash)
    {
        if (index < 0 || index >= slots.Count || slots[index].GetUsageValidationHash(-1) != hash) return;
        var slot = slots[index];
        slot.remainingUses--; slot.useIndex++;
        slots[index] = slot;
        ItemUses++;
    }

    // Uses the equipped item; spring boots launch, rocket and elephant-gun shots throw the player, a golf cart is placed.
    [MethodImpl(Keep)]
    public bool TryUseItem(bool isAirhornReaction, out bool shouldEatInput)
    {
        shouldEatInput = false;
        if (!CanUseEquippedItem()) return false;
        shouldEatInput = true;
        var item = GetEffectivelyEquippedItem(true);
        if (item == ItemType.SpringBoots) return TryUseSpringBoots();
        ConsumeUse(EquippedItemIndex, GetEquippedItemUseHash());
        IsUsingItemAtAll = true;
        PlayerInfo.NetworkedEquippedItemResetDueToFinishedItemUse = false;
        itemUseEndsAt = Time.timeAsDouble + GameManager.ItemSettings.ItemUseDuration;
        var movement = PlayerInfo.Movement;
        if (item == ItemType.RocketLauncher && !movement.IsGrounded) movement.TryDiveWithItem(DiveType.Rocket);
        else if (item == ItemType.ElephantGun && !movement.IsGrounded) movement.TryDiveWithItem(DiveType.ElephantGun);
        else if (item == ItemType.GolfCart) CourseManager.CmdSpawnGolfCartForLocalPlayer();
        return true;
    }

    internal bool TryUseSpringBoots()
    {
        if (!CanUseSpringBoots()) return false;
        StartCoroutine(UseSpringBootsRoutine());
        return true;

        bool CanUseSpringBoots()
        {
            var slot = GetEffectiveSlot(EquippedItemIndex);
            return slot.itemType == ItemType.SpringBoots && slot.remainingUses > 0 && !IsUsingSpringBoots;
        }

        IEnumerator UseSpringBootsRoutine()
        {
            int index = EquippedItemIndex;
            ulong hash = GetEquippedItemUseHash();
            IsUsingSpringBoots = true;
            ConsumeUse(index, hash);
            PlayerInfo.Movement.BeginSpringBootsJump();
            yield return null;
            while (PlayerInfo.Movement.IsInSpringBootsJump) yield return null;
            IsUsingSpringBoots = false;
        }
    }

    // Whether a flash from the held camera reaches the point: in range and inside the cone around the player's facing.
    [MethodImpl(Keep)]
    public bool CanHitWithFlashCamera(Vector3 targetPosition)
    {
        var settings = GameManager.ItemSettings;
        var origin = PlayerInfo.HeadBone ? PlayerInfo.HeadBone.position : transform.position + Vector3.up * 1.5f;
        var direction = PlayerInfo.transform.forward;
        var toTarget = targetPosition - origin;
        return toTarget.magnitude <= settings.FlashCameraRange && Vector3.Angle(direction, toTarget) <= settings.FlashCameraConeAngle * 0.5f;
    }

    internal void InformGolfCartReserved(GolfCartInfo cart)
    {
        reservedGolfCart = cart;
        IsWaitingToEnterPlacedGolfCart = false;
    }
}
