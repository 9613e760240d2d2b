/*
 * Tracks a stance (standing, crouched or sliding) for each player and reshapes that player's
 * capsule colliders, hitboxes and camera eye height to match. Harmony patches hook into the stock
 * movement loop. A FixedUpdate prefix reads the crouch binding and picks the stance, while the
 * grounding patches sample the incoming velocity and feed air and ground contact into one shared
 * SlideLanding tracker. While sliding, TryFindGround is replaced so that support comes from the
 * prone capsule, and slide entry is tested by sweeping and overlapping that capsule against the
 * floor, sometimes after lifting the body out of a shallow overlap. TrySlide then steers the
 * slide, speeds it up downhill and slows it each tick, while remote players only receive their
 * stance and rotation through ApplyRemote.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SourceGolf;

[HarmonyPatch]
internal static class CrouchSlide
{
	/// <summary>
	/// Exists only while a player is not standing: Set removes the entry on return to Standing, so
	/// a missing entry always reads as Standing.
	/// </summary>
	private sealed class State
	{
		internal Stance Mode;
		/// <summary>
		/// Written before physics each tick as "was airborne", so during that tick's grounded
		/// checks it is true exactly on the touchdown tick.
		/// </summary>
		internal bool Landed;
		/// <summary>
		/// Raised by TrySlide when a slide is neither downhill nor faster than SlideExit;
		/// BeforePhysics then turns the held slide into a crouch.
		/// </summary>
		internal bool EndSlowSlide;
		/// <summary>
		/// Set only by FinishLanding for an ElephantGun dive landing; ItemBlocksMovement reads it
		/// so that item does not block the slide.
		/// </summary>
		internal bool FromRifleLanding;
		/// <summary>
		/// Nonzero only inside FinishLanding's try block, where it widens the support reach and
		/// stops RememberApproach from resampling in the same tick.
		/// </summary>
		internal float DiveHandoffReach;
		/// <summary>
		/// Cached terrain touchdown probe from VerifyAirborneGround: CanEnter reuses it in the same
		/// tick when the ground collider matches, and RememberApproach clears it on each new
		/// sample.
		/// </summary>
		internal Collider LandingFloor;
		internal Quaternion LandingRotation;
		internal float LandingLift;
		internal bool BlockedLanding;
		/// <summary>
		/// Head height above the root that an airborne crouch should reach once the feet shift;
		/// cleared on any ground contact.
		/// </summary>
		internal float? AirHeadHeight;
		internal Quaternion Rotation = Quaternion.identity;
	}

	/// <summary>
	/// Keyed by player; Removed drops the entry when a player is destroyed.
	/// </summary>
	private static readonly Dictionary<PlayerMovement, State> States = new Dictionary<PlayerMovement, State>();
	/// <summary>
	/// One tracker shared by whichever local player is landingOwner.
	/// </summary>
	private static readonly SlideLanding Landing = new SlideLanding();
	/// <summary>
	/// Reads private members by name; GravityDelta is the per-tick gravity speed change, added to
	/// velocities before testing contact direction.
	/// </summary>
	private static readonly Func<PlayerMovement, float> GravityDelta = AccessTools.MethodDelegate<Func<PlayerMovement, float>>(AccessTools.Method(typeof(PlayerMovement), "GetBaseGravitySpeedDelta"));
	/// <summary>
	/// Unscaled default collider shapes, so crouch sizes are always derived from the originals and
	/// never from an already shrunk collider.
	/// </summary>
	private static readonly AccessTools.FieldRef<PlayerMovement, CapsuleColliderSettings> Upright = AccessTools.FieldRefAccess<PlayerMovement, CapsuleColliderSettings>("uprightColliderDefaultSettings");
	private static readonly AccessTools.FieldRef<PlayerMovement, CapsuleColliderSettings> Hittable = AccessTools.FieldRefAccess<PlayerMovement, CapsuleColliderSettings>("hittableColliderDefaultSettings");
	private static readonly AccessTools.FieldRef<PlayerMovement, CapsuleColliderSettings> Giant = AccessTools.FieldRefAccess<PlayerMovement, CapsuleColliderSettings>("jumboBurgerGiantPlayerCollisionColliderDefaultSettings");
	private static readonly AccessTools.FieldRef<PlayerMovement, CapsuleCollider> GiantCollider = AccessTools.FieldRefAccess<PlayerMovement, CapsuleCollider>("jumboBurgerGiantPlayerCollisionCollider");

	/// <summary>
	/// Local player whose contact history the Landing tracker holds; tracking a different player
	/// resets it.
	/// </summary>
	private static PlayerMovement landingOwner;
	/// <summary>
	/// Velocity snapshot taken before UpdateGroundingState; Incoming uses it only when both the
	/// player and the fixed tick match.
	/// </summary>
	private static PlayerMovement sampledPlayer;
	/// <summary>
	/// Player that left Sliding during this tick; SlideGround zeroes its extra ground check
	/// distance, and BeforePhysics clears it each tick.
	/// </summary>
	private static PlayerMovement leavingSlide;
	private static double sampledTick;
	private static Vector3 incomingWorld;
	private static bool approachedFromAir;
	/// <summary>
	/// Sum of the upward foot shifts applied while airborne, so the clearance ray measures from
	/// where the feet would be without them; zeroed on ground contact.
	/// </summary>
	private static float airFootOffset;

	/// <summary>
	/// Arguments are the player, a reason, the support collider, the proposed lift and the lift
	/// actually applied.
	/// </summary>
	internal static event Action<PlayerMovement, string, Collider, float, float> EntryDecision;

	/// <summary>
	/// A destroyed or null player, or one without an entry, counts as Standing.
	/// </summary>
	internal static Stance Mode(PlayerMovement p) => p && States.TryGetValue(p, out var state) ? state.Mode : Stance.Standing;
	/// <summary>
	/// Full upright height at the current scale, whatever the stance; ViewDrop lowers the camera by
	/// half of it.
	/// </summary>
	internal static float Height(PlayerMovement p) => Upright(p).height * p.GetEffectiveCharacterScale();

	/// <summary>
	/// Every condition must hold for stance tracking; when one fails, CanTrack returns false and
	/// BeforePhysics forces Standing.
	/// </summary>
	private static bool Eligible(PlayerMovement p) =>
		p.IsVisible && !p.IsRespawningOrDrowning && !p.IsKnockedOutOrRecovering && !p.IsWadingInWater
		&& !p.PlayerInfo.ActiveGolfCartSeat.IsValid()
		&& p.PlayerInfo.AsHittable.FrozenState != FrozenState.Frozen
		&& !p.PlayerInfo.AsSpectator.IsSpectating
		&& !p.PlayerInfo.AsGolfer.IsMatchResolved;

	/// <summary>
	/// Indexes the dictionary directly, so it throws without an entry; every caller here checks for
	/// Sliding first or has just set it.
	/// </summary>
	internal static Quaternion SlideRotation(PlayerMovement p) => States[p].Rotation;

	/// <summary>
	/// Sliding copies the diving collider's dimensions onto the upright collider and sets a world
	/// rotation; other stances restore the local identity rotation and rebuild from the scaled
	/// defaults.
	/// </summary>
	private static void ApplyShape(PlayerMovement p, Stance mode, Quaternion rotation)
	{
		var collider = p.UprightCollider;
		if (mode == Stance.Sliding)
		{
			var source = p.DivingCollider;
			collider.transform.rotation = rotation;
			// Axis 2 is local Z, so the prone capsule lies along the slide rotation's forward.
			collider.direction = 2;
			collider.center = source.center;
			collider.height = source.height;
			collider.radius = source.radius;
			return;
		}
		collider.transform.localRotation = Quaternion.identity;
		collider.direction = 1;
		var s = Upright(p).Scale(p.GetEffectiveCharacterScale());
		if (mode == Stance.Crouched)
		{
			var lowHeight = CrouchGeometry.LowHeight(s.height);
			// Lowering the center by half the height loss keeps the capsule bottom in place:
			// height 2 with a low height of 1.2 moves the center down 0.4.
			s.localCenter.y -= (s.height - lowHeight) * .5f;
			s.height = lowHeight;
			// Keeps the radius at most half the height so the capsule stays valid.
			s.radius = Mathf.Min(s.radius, lowHeight * .5f);
		}
		s.ApplyTo(collider);
	}

	/// <summary>
	/// Applies the same bottom-anchored shrink to the hittable collider and the second collision
	/// collider, and skips whichever of them is absent.
	/// </summary>
	private static void SetLowHitboxes(PlayerMovement p, bool low)
	{
		void Apply(CapsuleCollider c, CapsuleColliderSettings original)
		{
			if (!c)
				return;
			var settings = original.Scale(p.GetEffectiveCharacterScale());
			if (low)
			{
				var lowHeight = CrouchGeometry.LowHeight(settings.height);
				settings.localCenter.y -= (settings.height - lowHeight) * .5f;
				settings.height = lowHeight;
				settings.radius = Mathf.Min(settings.radius, lowHeight * .5f);
			}
			settings.ApplyTo(c);
		}
		Apply(p.HittableCollider, Hittable(p));
		Apply(GiantCollider(p), Giant(p));
	}

	/// <summary>
	/// Performs every stance change: the same stance only refreshes the slide rotation; crossing
	/// the standing boundary may shift the feet and swaps the hitboxes; Standing drops the state.
	/// </summary>
	private static void Set(PlayerMovement p, Stance mode, bool moveFeet = false, Quaternion rotation = default)
	{
		var previous = Mode(p);
		if (previous == mode)
		{
			if (mode == Stance.Sliding)
			{
				States[p].Rotation = rotation;
				p.UprightCollider.transform.rotation = rotation;
			}
			return;
		}
		float? airHeadHeight = null;
		// Only the local player's tracker and contacts are ended when leaving a slide.
		if (p.isLocalPlayer && previous == Stance.Sliding)
		{
			leavingSlide = p;
			Landing.EndSlide();
			SlideSurfaceContact.Clear();
		}
		// Records, for a crouch begun in the air, where the head should settle after the foot
		// shift; AirPoseDrop measures against this.
		if (previous == Stance.Standing && mode == Stance.Crouched && !p.IsGrounded && p.PlayerInfo.HeadBone)
		{
			var upright = Height(p);
			var shift = CrouchGeometry.FootShift(upright, CrouchGeometry.LowHeight(upright), false);
			airHeadHeight = p.PlayerInfo.HeadBone.position.y - p.transform.position.y - shift;
		}
		// Only a switch between standing and not standing; a crouch-to-slide change keeps the feet
		// and the low hitboxes as they are.
		if ((previous == Stance.Standing) != (mode == Stance.Standing))
		{
			if (moveFeet)
			{
				var upright = Height(p);
				var low = CrouchGeometry.LowHeight(upright);
				// Crouching raises the rigidbody and standing lowers it by the FootShift between
				// the two heights; the shift is added to airFootOffset so the clearance probe can
				// undo it.
				var shift = mode == Stance.Standing ? CrouchGeometry.FootShift(low, upright, false) : CrouchGeometry.FootShift(upright, low, false);
				var rb = p.PlayerInfo.Rigidbody;
				rb.position += Vector3.up * shift;
				p.transform.position = rb.position;
				if (p.isLocalPlayer && landingOwner == p)
					airFootOffset += shift;
			}
			SetLowHitboxes(p, mode != Stance.Standing);
		}
		ApplyShape(p, mode, rotation);
		if (mode == Stance.Standing)
			States.Remove(p);
		else
		{
			if (!States.TryGetValue(p, out var state))
				States[p] = state = new State();
			state.Mode = mode;
			// Each new stance starts with clean flags; FinishLanding sets FromRifleLanding only
			// after this call.
			state.EndSlowSlide = false;
			state.Rotation = rotation;
			state.FromRifleLanding = false;
			state.AirHeadHeight = airHeadHeight;
		}
	}

	/// <summary>
	/// Zero when grounded or when there is no recorded height or head bone; otherwise how far the
	/// head still sits above its target, never negative (target 1.2, head 1.5 gives 0.3).
	/// </summary>
	internal static float AirPoseDrop(PlayerMovement p)
	{
		if (p.IsGrounded || !States.TryGetValue(p, out var state) || state.AirHeadHeight == null)
			return 0f;
		var head = p.PlayerInfo.HeadBone;
		return head ? Mathf.Max(0f, head.position.y - p.transform.position.y - state.AirHeadHeight.Value) : 0f;
	}

	/// <summary>
	/// Any ground contact releases the air pose, then the contact is fed to the tracker without the
	/// clearance probe.
	/// </summary>
	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateIsGroundedAtAll))]
	private static void ReleaseAirPoseOnLanding(PlayerMovement __instance, bool ___isGroundedAtAll)
	{
		if (___isGroundedAtAll && States.TryGetValue(__instance, out var state))
			state.AirHeadHeight = null;
		ObserveContact(__instance, ___isGroundedAtAll, probeClearance: false);
	}

	/// <summary>
	/// Forgets the velocity sample, the contacts, the tracker history and the owner together, so
	/// none of them outlives the others.
	/// </summary>
	internal static void ResetLanding()
	{
		sampledPlayer = null;
		SlideSurfaceContact.Clear();
		Landing.Reset();
		airFootOffset = 0f;
		landingOwner = null;
	}

	/// <summary>
	/// A player change resets the tracker first; an ineligible or kinematic owner resets it as well
	/// and is not tracked.
	/// </summary>
	private static bool CanTrack(PlayerMovement p)
	{
		if (!p.isLocalPlayer || !Plugin.MovementEnabled) return false;
		if (landingOwner != p) ResetLanding();
		if (!Eligible(p) || p.PlayerInfo.Rigidbody.isKinematic)
		{
			if (landingOwner == p) ResetLanding();
			return false;
		}
		landingOwner = p;
		return true;
	}

	/// <summary>
	/// Marks the start of an airborne phase as released, unlike the plain airborne reports from
	/// ObserveContact.
	/// </summary>
	internal static void Launched(PlayerMovement p)
	{
		if (CanTrack(p)) Landing.Airborne(Time.fixedTimeAsDouble, launch: true);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Teleport))]
	private static void AfterTeleport(PlayerMovement __instance)
	{
		if (__instance.isLocalPlayer) ResetLanding();
	}

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateGroundingState))]
	private static void AfterGroundCheck(PlayerMovement __instance, bool suppressLandingAnimation, bool ___isGroundedAtAll)
	{
		// Skipped when the landing animation is suppressed, so those ground updates never reach
		// the tracker.
		if (!suppressLandingAnimation) ObserveContact(__instance, ___isGroundedAtAll, probeClearance: true);
	}

	/// <summary>
	/// Supported contact reports horizontal speed and clears the foot offset; unsupported contact
	/// reports airborne and, when asked, checks for ground just below the feet.
	/// </summary>
	private static void ObserveContact(PlayerMovement p, bool supported, bool probeClearance)
	{
		if (!CanTrack(p)) return;
		double now = Time.fixedTimeAsDouble;
		if (supported)
		{
			var velocity = p.Velocity;
			Landing.Grounded(now, new Vector2(velocity.x, velocity.z).magnitude);
			airFootOffset = 0f;
			return;
		}
		Landing.Airborne(now, launch: false);
		if (!probeClearance || !Landing.NeedsClearance)
			return;
		// With an offset of 0.4 the range is 0.5 and the ray starts 0.1 above the body and ends
		// 0.6 below it, which is 0.2 below the unshifted feet.
		var position = p.PlayerInfo.Rigidbody.position - Vector3.up * airFootOffset;
		float range = Mathf.Max(0f, airFootOffset) + .1f;
		// Clearance is marked only when no groundable surface lies within that span.
		if (!Physics.Raycast(position + Vector3.up * range, Vector3.down, range + .2f, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore))
			Landing.MarkClearance();
	}

	/// <summary>
	/// Remote players never move their feet; only the shape and rotation follow.
	/// </summary>
	internal static void ApplyRemote(PlayerMovement p, Stance mode, Quaternion rotation)
	{
		if (p && !p.isLocalPlayer)
			Set(p, mode, rotation: rotation);
	}

	internal static void Clear()
	{
		// Iterates over a copy because Set removes entries. Only a local, airborne, eligible,
		// non-diving, dynamic player has its feet moved on standing.
		foreach (var p in new List<PlayerMovement>(States.Keys))
			if (p)
				Set(p, Stance.Standing, p.isLocalPlayer && !p.IsGrounded && Eligible(p)
					&& p.DivingState == DivingState.NotDiving && !p.PlayerInfo.Rigidbody.isKinematic);
		States.Clear();
		ResetLanding();
	}

	/// <summary>
	/// Tests a low or upright capsule whose bottom sits at the upright bottom; moveFeet tests it
	/// lower by the full height difference, and a lift must fit raised with a clear path against
	/// the ground collider.
	/// </summary>
	internal static bool FitsUpright(PlayerMovement p, bool crouched, bool moveFeet = false, float lift = 0f)
	{
		var upright = Upright(p).Scale(p.GetEffectiveCharacterScale());
		var lowHeight = CrouchGeometry.LowHeight(upright.height);
		var target = crouched ? lowHeight : upright.height;
		// With upright height 2 and a target of 1.2 the center moves down 0.4, keeping the bottom
		// fixed.
		var center = p.transform.TransformPoint(upright.localCenter) - Vector3.up * ((upright.height - target) * .5f);
		if (moveFeet) center -= Vector3.up * (upright.height - lowHeight);
		var capsule = new BodyCapsule(center, Vector3.up, target, Mathf.Min(upright.radius, target * .5f));
		return ProneCollision.Fits(p, p.UprightCollider, capsule.Raised(lift)) && (lift == 0f || ProneCollision.ClearLift(p, capsule, lift, p.GroundData.collider, p.GroundData.normal));
	}

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.LateUpdate))]
	private static void RefreshObserverShape(PlayerMovement __instance)
	{
		if (!__instance.isLocalPlayer && Mode(__instance) == Stance.Sliding)
			__instance.UprightCollider.transform.rotation = SlideRotation(__instance);
	}

	/// <summary>
	/// A slide turns into a crouch only where the crouch capsule fits; feet move only in the air.
	/// </summary>
	private static void TryCrouch(PlayerMovement p)
	{
		if (Mode(p) != Stance.Sliding || FitsUpright(p, crouched: true))
			Set(p, Stance.Crouched, moveFeet: !p.IsGrounded);
	}

	/// <summary>
	/// Per-tick stance choice for the local player, made before stock physics so that TrySlide and
	/// ground checks see the new shape.
	/// </summary>
	[HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.FixedUpdate))]
	private static void BeforePhysics(PlayerMovement __instance)
	{
		var p = __instance;
		if (!Plugin.MovementEnabled || !p.isLocalPlayer) return;
		leavingSlide = null;
		SlideSurfaceContact.Clear();
		// Releasing crouch ends the tracker's slide before anything else is decided this tick.
		if (!GameplayBindings.CrouchHeld)
			Landing.EndSlide();
		if (!CanTrack(p) || p.DivingState != DivingState.NotDiving)
		{
			Set(p, Stance.Standing);
			return;
		}
		if (GameplayBindings.CrouchHeld)
		{
			var golfer = p.PlayerInfo.AsGolfer;
			// Crouch is forced when airborne, standing, after a slow slide, while swinging or when
			// an item blocks movement; otherwise a grounded crouch or slide is left for TrySlide
			// to manage.
			if (!p.IsGrounded || Mode(p) == Stance.Standing || States.TryGetValue(p, out var held) && held.EndSlowSlide
				|| golfer.IsSwinging || golfer.IsAimingSwing || golfer.IsChargingSwing || ItemBlocksMovement(p))
				TryCrouch(p);
		}
		else if (Mode(p) != Stance.Standing)
		{
			// Stands up only when the upright capsule fits, moving the feet in the air; otherwise
			// stays or drops to crouched.
			if (FitsUpright(p, false, !p.IsGrounded)) Set(p, Stance.Standing, !p.IsGrounded);
			else TryCrouch(p);
		}
		if (States.TryGetValue(p, out var state)) state.Landed = !p.IsGrounded;
	}

	/// <summary>
	/// A scale change resets the colliders, so the stance shape and low hitboxes are applied again.
	/// </summary>
	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.ApplyCharacterScale))]
	private static void Rescale(PlayerMovement __instance)
	{
		var mode = Mode(__instance);
		if (mode == Stance.Standing) return;
		ApplyShape(__instance, mode, States[__instance].Rotation);
		SetLowHitboxes(__instance, true);
	}

	private static float ViewDrop(Transform subject)
	{
		// The empty check skips the component lookup when nobody is crouched or sliding.
		if (States.Count == 0 || !subject) return 0f;
		var p = subject.GetComponent<PlayerMovement>();
		return Mode(p) == Stance.Standing ? 0f : Height(p) * .5f;
	}

	[HarmonyPostfix, HarmonyPatch(typeof(OrbitCameraModule), nameof(OrbitCameraModule.GetCurrentTargetTrackedPoint))]
	private static void OrbitEye(OrbitCameraModule __instance, ref Vector3 __result) => __result.y -= ViewDrop(__instance.Subject);

	[HarmonyPostfix, HarmonyPatch(typeof(FirstPersonCameraModule), nameof(FirstPersonCameraModule.UpdateModule))]
	private static void FirstPersonEye(FirstPersonCameraModule __instance) => __instance.position.y -= ViewDrop(__instance.Viewer);

	[HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.TryDive))]
	private static bool CanDive(PlayerMovement __instance, ref bool __result)
	{
		if (Mode(__instance) != Stance.Sliding) return true;
		__result = false;
		return false;
	}

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Unground))]
	private static void LeftGround(PlayerMovement __instance)
	{
		Launched(__instance);
		if (Mode(__instance) == Stance.Sliding && FitsUpright(__instance, true))
			Set(__instance, Stance.Crouched);
	}

	private static readonly Action<PlayerMovement, DivingState> SetDiveState = AccessTools.MethodDelegate<Action<PlayerMovement, DivingState>>(AccessTools.Method(typeof(PlayerMovement), "SetDivingState"));

	/// <summary>
	/// Downhill requires both a tilted normal and a downward travel component above .001.
	/// </summary>
	private static bool Downhill(Vector3 normal, Vector3 travel) =>
		normal.y < .994522f && Vector3.Dot(travel, Vector3.down) > .001f;

	/// <summary>
	/// Keeps the horizontal components and solves y so the result lies in the plane: normal (0.6,
	/// 0.8, 0) with velocity (2, −5, 0) gives y = −1.5. It divides by normal.y, so that must not be
	/// zero.
	/// </summary>
	private static Vector3 AlongGround(Vector3 velocity, Vector3 normal) =>
		new Vector3(velocity.x, -(normal.x * velocity.x + normal.z * velocity.z) / normal.y, velocity.z);

	[HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateGroundingState))]
	private static void RememberApproach(PlayerMovement __instance)
	{
		if (!__instance.isLocalPlayer || !Plugin.MovementEnabled) return;
		if (sampledPlayer == __instance && sampledTick == Time.fixedTimeAsDouble
			&& States.TryGetValue(__instance, out var state) && state.DiveHandoffReach > 0f) return;
		sampledPlayer = __instance;
		if (States.TryGetValue(__instance, out state))
		{
			state.LandingFloor = null;
			state.BlockedLanding = false;
		}
		sampledTick = Time.fixedTimeAsDouble;
		incomingWorld = __instance.PlayerInfo.Rigidbody.linearVelocity;
		// Dive landings do not count as approaching from the air, so they never take the
		// lifted-entry path in CheckEntry.
		approachedFromAir = !__instance.IsGrounded && __instance.DivingState != DivingState.Landing;
	}

	private static Vector3 Incoming(PlayerMovement p) =>
		sampledPlayer == p && sampledTick == Time.fixedTimeAsDouble ? incomingWorld : p.PlayerInfo.Rigidbody.linearVelocity;

	internal static bool CanApproach(PlayerMovement p, RaycastHit hit)
	{
		// Adds the coming gravity step and removes the point velocity of a moving support before
		// testing the direction.
		var velocity = Incoming(p) + Vector3.up * GravityDelta(p);
		if (hit.rigidbody) velocity -= hit.rigidbody.GetPointVelocity(hit.point);
		// Supports must not be separating when the spherecast touches.
		return Vector3.Dot(velocity, hit.normal) <= .01f;
	}

	private static Vector3 GroundVelocity(PlayerMovement p) =>
		p.GroundData.hasRigidbody && p.GroundData.rigidbody ? p.GroundData.rigidbody.GetPointVelocity(p.GroundData.point) : Vector3.zero;

	/// <summary>
	/// Speed into the surface divided by normal.y gives vertical closing speed: 2 into a normal
	/// with y 0.8 gives 2.5.
	/// </summary>
	private static float ClosingSpeed(PlayerMovement p, Vector3 relative, Vector3 normal) =>
		Mathf.Max(0f, -Vector3.Dot(relative + Vector3.up * GravityDelta(p), normal)) / normal.y;

	/// <summary>
	/// Reuses the VerifyAirborneGround probe when it was taken this tick for the current ground
	/// collider; a blocked probe means no entry.
	/// </summary>
	private static bool CanEnter(PlayerMovement p, Vector3 along, Vector3 normal, float reach, out Quaternion target, out float lift)
	{
		// One candidate is reused by sweep, orientation and support checks.
		// Valid lift uses the executed sweep plane.
		if (sampledPlayer == p && sampledTick == Time.fixedTimeAsDouble
			&& States.TryGetValue(p, out var state) && state.LandingFloor
			&& state.LandingFloor == p.GroundData.collider)
		{
			target = state.LandingRotation;
			lift = state.LandingLift;
			return !state.BlockedLanding;
		}
		return CheckEntry(p, along, normal, reach, p.GroundData.collider, out target, out lift);
	}

	/// <summary>
	/// Accepts a clear prone capsule with support; otherwise, for an air approach on groundable
	/// ground, it tries to lift the capsule just out of a shallow overlap with the landing face.
	/// </summary>
	private static bool CheckEntry(PlayerMovement p, Vector3 along, Vector3 normal, float reach, Collider support, out Quaternion target, out float lift)
	{
		target = default;
		lift = 0f;
		if (!Plugin.Tuning.CanStartSlide(along.magnitude, Downhill(normal, along)) || along.sqrMagnitude < .0001f)
			return Report(false, "Below slide speed");
		target = Quaternion.LookRotation(along, normal);
		var capsule = BodyCapsule.Prone(p, target);
		var upright = p.UprightCollider;
		if (ProneCollision.Fits(p, upright, capsule))
		{
			// Without support, the failure reason depends on whether the relative velocity is
			// leaving the surface.
			return ProneCollision.Support(p, target, reach, out _) ? Report(true, "Clear")
				: Report(false, Vector3.Dot(Incoming(p) - GroundVelocity(p) + Vector3.up * GravityDelta(p), normal) > .01f
					? "Separating" : "No reachable support");
		}
		// The lift path needs a same-tick air sample and a slope no steeper than the ungroundable
		// threshold.
		if (!approachedFromAir || sampledPlayer != p || sampledTick != Time.fixedTimeAsDouble || normal.y < Mathf.Cos(GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad))
			return Report(false, "Blocked");
		if (!ProneCollision.Support(p, target, reach, out var hit) || hit.collider != support)
			return Report(false, "No reachable landing face");
		var surface = hit.rigidbody ? hit.rigidbody.GetPointVelocity(hit.point) : Vector3.zero;
		float speed = ClosingSpeed(p, Incoming(p) - surface, hit.normal);
		if (speed <= 0f) return Report(false, "Separating");
		// Upper bound for the lift: this tick's vertical closing distance plus a small margin.
		float proposed = speed * Time.fixedDeltaTime + .006f;
		// The prone capsule must overlap the landing collider itself; a failed fit without that
		// overlap comes from some other collider.
		if (!ProneCollision.OverlapsFloor(p, capsule, hit.collider)) return Report(false, "Blocked by another collider");
		if (ProneCollision.OverlapsFloor(p, capsule.Raised(proposed), hit.collider)) return Report(false, "Beyond approach distance", proposed);
		float low = 0f;
		// Bisection keeps low overlapping and proposed clear, narrowing to the smallest clear lift
		// within .001 or 16 halvings; a 0.05 bound falls below that after six halvings.
		for (int i = 0; i < 16 && proposed - low > .001f; i++)
		{
			float middle = .5f * (low + proposed);
			if (ProneCollision.OverlapsFloor(p, capsule.Raised(middle), hit.collider)) low = middle;
			else proposed = middle;
		}
		if (!ProneCollision.ClearLift(p, capsule, proposed, hit.collider, hit.normal))
			return Report(false, "Obstructed lift", proposed);
		if (!ProneCollision.Support(p, target, reach, out var confirmed, proposed) || confirmed.collider != hit.collider)
			return Report(false, "Unsupported after lift", proposed);
		lift = proposed;
		return Report(true, "Floor overlap cleared", proposed);

		// Every exit reports its reason, with the proposed lift where one was computed.
		bool Report(bool accepted, string reason, float proposedLift = 0f)
		{
			EntryDecision?.Invoke(p, reason, support, proposedLift, 0f);
			return accepted;
		}
	}

	internal static void ApplyLandingLift(PlayerMovement p, float lift)
	{
		// Zero or negative lifts do nothing and send no report.
		if (lift <= 0f) return;
		var body = p.PlayerInfo.Rigidbody;
		body.position += Vector3.up * lift;
		p.transform.position = body.position;
		EntryDecision?.Invoke(p, "Applied", p.GroundData.collider, lift, lift);
	}

	internal static bool ItemBlocksMovement(PlayerMovement p)
	{
		var inventory = p.PlayerInfo.Inventory;
		// Nothing blocks when no item is used or aimed; otherwise only an ElephantGun slide from
		// an ElephantGun landing is exempt.
		if (!inventory.IsUsingItemAtAll && !inventory.IsAimingItem)
			return false;
		return !States.TryGetValue(p, out var state) || !state.FromRifleLanding
			|| inventory.GetEffectivelyEquippedItem(true) != ItemType.ElephantGun;
	}

	/// <summary>
	/// An existing slide counts as a takeoff; otherwise only a crouched touchdown tick that passes
	/// the entry check counts, and lift returns the lift that entry would need.
	/// </summary>
	internal static bool IsSlideTakeoff(PlayerMovement p, out float lift)
	{
		lift = 0f;
		if (!p.IsGrounded || !States.TryGetValue(p, out var state)) return false;
		if (state.Mode == Stance.Sliding) return true;
		if (!state.Landed || !GameplayBindings.CrouchHeld || p.DivingState != DivingState.NotDiving
			|| !Eligible(p) || !MovementPatch.CanApplyMovement(p)) return false;
		var normal = p.GroundData.normal.normalized;
		var surface = GroundVelocity(p);
		var rawRelative = Incoming(p) - surface;
		var along = AlongGround(rawRelative, normal);
		// Reach is the base .2 plus the distance the body closes on the floor this tick.
		float reach = .2f + ClosingSpeed(p, rawRelative, normal) * Time.fixedDeltaTime;
		return CanEnter(p, along, normal, reach, out _, out lift);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), "SetDivingState")]
	private static void CaptureLanding(PlayerMovement __instance, DivingState state, out bool __state)
	{
		var p = __instance;
		__state = Plugin.MovementEnabled && p.isLocalPlayer && state == DivingState.Landing
			&& p.DivingState is DivingState.Diving or DivingState.Landing
			&& (p.DiveType == DiveType.NotDiving || p.DiveType.IsElephantGunDive())
			&& Eligible(p) && GameplayBindings.CrouchHeld;
	}

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "SetDivingState")]
	private static void FinishLanding(PlayerMovement __instance, bool __state)
	{
		if (!__state) return;
		var p = __instance;
		var data = p.GroundData;
		// Gives up on ground pointing down or steeper than the ungroundable pitch.
		if (data.normal.y <= 0f || Vector3.Angle(Vector3.up, data.normal) > GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold)
			return;
		var rawRelative = Incoming(p) - GroundVelocity(p);
		var relative = AlongGround(rawRelative, data.normal);
		float reach = .2f + ClosingSpeed(p, rawRelative, data.normal) * Time.fixedDeltaTime;
		if (!CanEnter(p, relative, data.normal, reach, out var target, out float lift)) return;
		ApplyLandingLift(p, lift);
		Set(p, Stance.Sliding, rotation: target);
		var state = States[p];
		state.FromRifleLanding = p.DiveType.IsElephantGunDive();
		state.DiveHandoffReach = reach;
		// The handoff reach lasts only for this immediate slide step; finally clears it even if
		// the step throws.
		try
		{
			SetDiveState(p, DivingState.NotDiving);
			if (MovementPatch.CanApplyMovement(p) && TrySlide(p, MovementPatch.StockInput(p), out var result))
				MovementPatch.SetVelocity(p, result);
		}
		finally
		{
			state.DiveHandoffReach = 0f;
		}
	}

	/// <summary>
	/// A slide already in progress must be able to turn from its current rotation; a new one must
	/// fit prone. Both also need support within reach.
	/// </summary>
	private static bool SlideFits(PlayerMovement p, Vector3 velocity, Vector3 normal, float reach, out Quaternion target)
	{
		target = default;
		var direction = Vector3.ProjectOnPlane(velocity, normal);
		if (direction.sqrMagnitude < .0001f) return false;
		target = Quaternion.LookRotation(direction, normal);
		return (Mode(p) == Stance.Sliding ? ProneCollision.CanTurn(p, p.UprightCollider, SlideRotation(p), target)
				: ProneCollision.Fits(p, p.UprightCollider, BodyCapsule.Prone(p, target)))
			&& ProneCollision.Support(p, target, reach, out _);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), "TryFindGround")]
	private static bool SlideGround(PlayerMovement __instance, ref float additionalGroundCheckDistance, ref RaycastHit groundingRayHitInfo, ref Vector3 contactPoint, ref bool __result)
	{
		if (__instance == leavingSlide)
			additionalGroundCheckDistance = 0f;
		if (Mode(__instance) != Stance.Sliding || !__instance.isLocalPlayer) return true;
		__result = ProneCollision.Support(__instance, SlideRotation(__instance), Mathf.Max(.2f + additionalGroundCheckDistance, States[__instance].DiveHandoffReach), out groundingRayHitInfo);
		contactPoint = groundingRayHitInfo.point;
		return false;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.ApplyRotation))]
	private static bool KeepSlideHeading(PlayerMovement __instance) => Mode(__instance) != Stance.Sliding;

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), "TryFindGround")]
	private static void VerifyAirborneGround(PlayerMovement __instance, ref RaycastHit groundingRayHitInfo, ref Vector3 contactPoint, ref bool __result)
	{
		var p = __instance;
		if (!__result || !p.isLocalPlayer || !Plugin.MovementEnabled || !States.TryGetValue(p, out var held)
			|| held.Mode == Stance.Sliding || p.IsGrounded || !GameplayBindings.CrouchHeld
			|| !Eligible(p) || p.DivingState != DivingState.NotDiving || p.IsInSpringBootsJump) return;
		__result = CanApproach(p, groundingRayHitInfo);
		if (!__result || groundingRayHitInfo.collider is not TerrainCollider terrain
			|| groundingRayHitInfo.rigidbody || held.Mode != Stance.Crouched || !MovementPatch.CanApplyMovement(p)
			|| !approachedFromAir || sampledPlayer != p || sampledTick != Time.fixedTimeAsDouble) return;
		var velocity = Incoming(p);
		var hit = groundingRayHitInfo;
		var along = AlongGround(velocity, hit.normal);
		if (!Plugin.Tuning.CanStartSlide(along.magnitude, Downhill(hit.normal, along))) return;
		// Displacement expected this tick, including the gravity step.
		var motion = (velocity + Vector3.up * GravityDelta(p)) * Time.fixedDeltaTime;
		var rotation = Quaternion.LookRotation(along, hit.normal);
		// An already overlapping capsule needs support on this terrain; a clear one must sweep
		// into it.
		bool measureSweep(Quaternion candidate, float sweepReach, out RaycastHit swept)
		{
			var capsule = BodyCapsule.Prone(p, candidate);
			if (ProneCollision.OverlapsFloor(p, capsule, terrain))
				return ProneCollision.Support(p, candidate, sweepReach, out swept) && swept.collider == terrain;
			return ProneCollision.SweepToFloor(p, capsule, motion, terrain, out swept);
		}
		float measureReach(Vector3 normal) => ClosingSpeed(p, velocity, normal) * Time.fixedDeltaTime + .006f;
		// The first pass finds the real face, and the second aligns the rotation to that face's
		// normal and runs the full entry check; success caches the result for CanEnter.
		if (measureSweep(rotation, measureReach(hit.normal), out var face) && CanApproach(p, face))
		{
			var candidateAlong = AlongGround(velocity, face.normal);
			float reach = measureReach(face.normal);
			rotation = Quaternion.LookRotation(candidateAlong, face.normal);
			if (measureSweep(rotation, reach, out _) && CheckEntry(p, candidateAlong, face.normal, reach, terrain, out var probedRotation, out float probedLift))
			{
				held.LandingFloor = terrain;
				held.LandingRotation = probedRotation;
				held.LandingLift = probedLift;
				groundingRayHitInfo = face;
				contactPoint = face.point;
				return;
			}
		}
		var upright = BodyCapsule.Upright(p);
		var prone = BodyCapsule.Prone(p, rotation);
		// Otherwise grounding counts only when the prone capsule does not fit and the upright
		// capsule overlaps or reaches the terrain; that touchdown is then marked blocked.
		__result = !ProneCollision.Fits(p, p.UprightCollider, prone, terrain)
			&& (ProneCollision.OverlapsFloor(p, upright, terrain)
				|| ProneCollision.SweepToFloor(p, upright, motion, terrain, out _));
		if (__result)
		{
			held.LandingFloor = terrain;
			held.BlockedLanding = true;
		}
		EntryDecision?.Invoke(p, __result ? "Crouched touchdown" : "Terrain out of reach", terrain, 0f, 0f);
	}

	internal static bool TrySlide(PlayerMovement p, Vector3 input, out Vector3 result)
	{
		result = p.Velocity;
		// Returns false with the current velocity when not grounded, without state, or when crouch
		// is released before any slide began.
		if (!p.IsGrounded || !States.TryGetValue(p, out var state) || !GameplayBindings.CrouchHeld && state.Mode != Stance.Sliding)
			return false;
		var normal = p.GroundData.normal.normalized;
		var surface = GroundVelocity(p);
		var incoming = Incoming(p);
		var rawRelative = incoming - surface;
		var velocity = AlongGround(rawRelative, normal);
		float delta = Time.fixedDeltaTime;
		// When the slide faces into the surface, the projected velocity is kept no faster than the
		// raw relative velocity.
		if (state.Mode == Stance.Sliding && !state.Landed && velocity.y > 0 && Vector3.Dot(state.Rotation * Vector3.forward, normal) < -.01f)
			velocity = Vector3.ClampMagnitude(velocity, rawRelative.magnitude);
		float closingSpeed = ClosingSpeed(p, rawRelative, normal);
		// The closing distance is added only on the touchdown tick, and never drops below the
		// handoff reach.
		float reach = Mathf.Max(.2f + (state.Landed ? closingSpeed * delta : 0f), state.DiveHandoffReach);
		bool downhill = Downhill(normal, velocity);
		var tuning = Plugin.Tuning;

		bool holdingContact = state.Mode == Stance.Sliding && !state.Landed;
		if (state.Mode != Stance.Sliding)
		{
			if (!CanEnter(p, velocity, normal, reach, out var target, out float lift))
				return false;
			ApplyLandingLift(p, lift);
			Set(p, Stance.Sliding, rotation: target);
		}
		else
			state.EndSlowSlide = !downhill && velocity.magnitude < tuning.SlideExit;

		var horizontal = Vector3.ProjectOnPlane(input, normal);
		if (horizontal.sqrMagnitude > .0001f && velocity.sqrMagnitude > .0001f)
		{
			float angle = Vector3.SignedAngle(velocity, horizontal, normal);
			// Rotates toward the input within the plane by the tuned steer angle and scales the
			// speed by the returned retention.
			velocity = Quaternion.AngleAxis(tuning.SteerSlide(angle, Mathf.Clamp01(input.magnitude), delta, out float steerRetention), normal) * velocity * steerRetention;
		}
		float speed = velocity.magnitude;
		// Sine of descent: positive downhill, zero when nearly still.
		float slope = speed > .001f ? -velocity.y / speed : 0f;
		velocity += Vector3.ProjectOnPlane(Physics.gravity * GameManager.PlayerMovementSettings.BaseGravityFactor, normal) * delta;
		float magnitude = velocity.magnitude;
		float planeSpeed = new Vector2(velocity.x, velocity.z).magnitude;
		// Holding crouch uses the slope-aware slide recovery; otherwise recovery is sampled half a
		// tick ahead.
		float recovery = GameplayBindings.CrouchHeld
			? Landing.SlideRecovery(Time.fixedTimeAsDouble, slope, delta)
			: Landing.Recovery(Time.fixedTimeAsDouble + .5 * delta);
		float retention = tuning.SlideRetention(planeSpeed, recovery, delta, p.GroundTerrainDominantGlobalLayer == TerrainLayer.Snow);
		// Downhill the speed comes from DownhillSlideSpeed; otherwise retention alone scales it.
		if (slope > 0f && magnitude > .001f)
		{
			float target = MovementTuning.DownhillSlideSpeed(speed, magnitude, slope, retention, delta);
			velocity *= target / magnitude;
		}
		else
			velocity *= retention;
		if (SlideFits(p, velocity, normal, reach, out var rotation))
			Set(p, Stance.Sliding, rotation: rotation);
		else if (velocity.sqrMagnitude > .0001f)
		{
			// Without a fitting rotation the slide keeps its heading, dropping sideways motion and
			// any backward component.
			var fallback = Vector3.ProjectOnPlane(SlideRotation(p) * Vector3.forward, normal).normalized;
			velocity = fallback * Mathf.Max(0f, Vector3.Dot(velocity, fallback));
		}

		var hull = BodyCapsule.Prone(p, SlideRotation(p));
		var floorPoint = p.GroundData.point;
		// Positive when the hull's lowest end sphere hovers above the floor plane.
		float penetration = Mathf.Min(Vector3.Dot(hull.A - floorPoint, normal), Vector3.Dot(hull.B - floorPoint, normal)) - hull.Radius;
		const float clearance = .06f;
		// Closes the gap with a .06 time constant: gap 0.03, flat floor and delta 0.02 give a
		// fraction of about 0.28 per tick, roughly 0.42 downward.
		float limit = Mathf.Max(0f, penetration) / normal.y * (1f - Mathf.Exp(-delta / clearance)) / delta;

		var motion = p.PlayerInfo.Rigidbody.linearVelocity;
		// The gap between rigidbody velocity and Velocity is removed from the result and added
		// back for the contact displacement.
		var add = motion - p.Velocity;
		result = velocity + Vector3.down * Mathf.Min(limit, closingSpeed) + surface - add;
		SlideSurfaceContact.Begin(p, hull, (result + add) * Time.fixedDeltaTime, holdingContact);
		return true;
	}

	[HarmonyPostfix, HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.OnWillBeDestroyed))]
	private static void Removed(PlayerMovement __instance)
	{
		if (landingOwner == __instance) ResetLanding();
		States.Remove(__instance);
	}
}
