/*
 * Answers the geometry questions the prone and slide movement asks before it places, lifts, slides
 * or turns the body. It checks whether a capsule fits, whether it touches or sweeps onto a given
 * floor, whether a lift onto a floor is clear, and where the nearest groundable support lies.
 * Every query uses the upright collider's layer mask and filters hits through Blocks, so the
 * player's own colliders and ignored pairs never count. All methods share two static 64-entry
 * result buffers, so each reads its results before the next query, and a full buffer gets a
 * cautious answer instead of a partial scan.
 */
using UnityEngine;

namespace SourceGolf;

/// <summary>
/// Character volumes the solver must sweep when it stands in, lifts, or turns a body.
/// Prone clearance needs the capsule's long chord and hemispherical ends, not an
/// inscribed sphere: a floor under that sphere's corners grants contact while the wider
/// capsule body is still inside the wall above it.
/// </summary>
internal static class ProneCollision {
	/// <summary>
	/// Fits and Support shrink the capsule radius by this margin, so a body resting exactly against
	/// a surface does not count as overlapping it.
	/// </summary>
	internal const float Skin = 0.006f;

	/// <summary>
	/// Results stay valid only until the next query in this class, and 64 entries means hits may
	/// have been dropped.
	/// </summary>
	private static readonly Collider[] Overlaps = new Collider[64];
	private static readonly RaycastHit[] Hits = new RaycastHit[64];

	/// <summary>
	/// A hit blocks unless it is the player's own rigidbody, a child of the player, on a layer pair
	/// set to ignore collisions, or a collider pair set to ignore the source.
	/// </summary>
	private static bool Blocks(PlayerMovement p, CapsuleCollider source, Collider hit)
		=> hit.attachedRigidbody != p.PlayerInfo.Rigidbody
			&& !hit.transform.IsChildOf(p.transform)
			&& !Physics.GetIgnoreLayerCollision(source.gameObject.layer, hit.gameObject.layer)
			&& !Physics.GetIgnoreCollision(source, hit);

	/// <summary>Whether the shape, shrunk by the skin, overlaps no blocking collider other than the excepted one.</summary>
	internal static bool Fits(
		PlayerMovement p, CapsuleCollider source, BodyCapsule shape,
		Collider except = null)
	{
		// The 0.001 floor keeps the radius positive when the shape is no wider than the skin, e.g.
		// a radius of 0.005 queries at 0.001 instead of a negative value.
		int n = Physics.OverlapCapsuleNonAlloc(
			shape.A, shape.B, Mathf.Max(0.001f, shape.Radius - Skin), Overlaps,
			~source.excludeLayers, QueryTriggerInteraction.Ignore);
		// A full buffer may hide a blocker past the 64th entry, so the shape is reported as not
		// fitting.
		if (n == Overlaps.Length) return false;
		for (int i = 0; i < n; i++)
			if (Overlaps[i] != except && Blocks(p, source, Overlaps[i]))
				return false;
		return true;
	}

	/// <summary>
	/// Whether the shape touches the given floor. A full overlap buffer counts as touching.
	/// </summary>
	internal static bool OverlapsFloor(PlayerMovement p, BodyCapsule shape, Collider floor)
	{
		// Uses the full radius without the skin, so a body resting exactly on the floor still
		// counts as touching it.
		int n = Physics.OverlapCapsuleNonAlloc(
			shape.A, shape.B, shape.Radius, Overlaps,
			~p.UprightCollider.excludeLayers, QueryTriggerInteraction.Ignore);
		if (n == Overlaps.Length) return true;
		for (int i = 0; i < n; i++)
			if (Overlaps[i] == floor) return true;
		return false;
	}

	/// <summary>Start and union of this tick's controller movement must be unblocked.</summary>
	internal static bool ClearSlideSweep(
		PlayerMovement p, BodyCapsule shape, Vector3 motion, float allowance)
	{
		var source = p.UprightCollider;
		int mask = ~source.excludeLayers;
		// The allowance inflates both the start overlap and the sweep, so the motion must keep
		// that extra margin from every blocker.
		float radius = shape.Radius + allowance;
		int n = Physics.OverlapCapsuleNonAlloc(
			shape.A, shape.B, radius, Overlaps, mask,
			QueryTriggerInteraction.Ignore);
		if (n == Overlaps.Length) return false;
		for (int i = 0; i < n; i++)
			if (Blocks(p, source, Overlaps[i])) return false;

		// Once the start volume is clear, the sweep covers the space the capsule passes through
		// this tick, and any blocking hit along it rejects the move.
		n = Physics.CapsuleCastNonAlloc(
			shape.A, shape.B, radius, motion.normalized, Hits,
			motion.magnitude,
			mask, QueryTriggerInteraction.Ignore);
		if (n == Hits.Length) return false;
		for (int i = 0; i < n; i++)
			if (Blocks(p, source, Hits[i].collider)) return false;
		return true;
	}

	/// <summary>
	/// Whether the given floor is the first blocking solid along the motion and its hit normal
	/// is within the maximum groundable incline.
	/// </summary>
	internal static bool SweepToFloor(
		PlayerMovement p, BodyCapsule shape, Vector3 motion, Collider floor,
		out RaycastHit first)
	{
		first = default;
		float length = motion.magnitude;
		// Near-zero motion has no direction to sweep, so it never reaches the floor.
		if (length <= 1e-5f) return false;
		var source = p.UprightCollider;
		int n = Physics.CapsuleCastNonAlloc(
			shape.A, shape.B, shape.Radius, motion / length, Hits, length,
			~source.excludeLayers, QueryTriggerInteraction.Ignore);
		if (n == Hits.Length) return false;
		float nearest = float.PositiveInfinity;
		for (int i = 0; i < n; i++) {
			var hit = Hits[i];
			// Zero-distance hits are shapes already overlapping at the start and carry no usable
			// point or normal, so only the nearest positive-distance blocker is kept.
			if (hit.distance <= 0f || hit.distance >= nearest || !Blocks(p, source, hit.collider))
				continue;
			nearest = hit.distance;
			first = hit;
		}
		// With a 45 degree threshold the limit is cos 45 ≈ 0.707, so a hit normal with y 0.8
		// passes and one with y 0.6 fails.
		return first.collider == floor
			&& first.normal.y >= Mathf.Cos(
				GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad);
	}

	/// <summary>
	/// Whether the box around the body, extended upward by the lift, touches nothing but the
	/// given floor, and that floor is a flat box face with the given normal or a terrain patch
	/// without holes or slopes steeper than the groundable incline.
	/// </summary>
	internal static bool ClearLift(
		PlayerMovement p, BodyCapsule shape, float lift, Collider floor, Vector3 normal)
	{
		// The box spans the segment endpoints, grows by the radius on every side (Expand adds 2r
		// to the size), then stretches upward by the lift to cover the space the body rises
		// through.
		var bounds = new Bounds(shape.A, Vector3.zero);
		bounds.Encapsulate(shape.B);
		bounds.Expand(2f * shape.Radius);
		bounds.Encapsulate(bounds.max + Vector3.up * lift);
		var source = p.UprightCollider;
		int n = Physics.OverlapBoxNonAlloc(
			bounds.center, bounds.extents, Overlaps, Quaternion.identity,
			~source.excludeLayers, QueryTriggerInteraction.Ignore);
		if (n == Overlaps.Length) return false;
		// Only the floor itself may touch the box; any other blocker rejects the lift.
		for (int i = 0; i < n; i++)
			if (Overlaps[i] != floor && Blocks(p, source, Overlaps[i])) return false;

		if (floor is BoxCollider box) {
			// Four downward rays at the corners of the swept box must all land on the box
			// face with the proven normal.
			for (int i = 0; i < 4; i++) {
				// Bit 0 of i picks minimum or maximum x and bit 1 picks z, giving the four
				// corners; each ray starts one unit above the box collider's top.
				var origin = new Vector3(
					(i & 1) == 0 ? bounds.min.x : bounds.max.x,
					box.bounds.max.y + 1f,
					(i & 2) == 0 ? bounds.min.z : bounds.max.z);
				// Collider.Raycast only tests this box, and the length reaches one unit below its
				// bottom; a dot of 0.999 allows about 2.6 degrees between the hit normal and the
				// expected one.
				if (!box.Raycast(new Ray(origin, Vector3.down), out var hit,
					    box.bounds.size.y + 2f)
					|| Vector3.Dot(hit.normal, normal) < 0.999f)
					return false;
			}
			return true;
		}

		// Any other floor type, or a terrain without data, cannot be proven flat and is rejected.
		if (floor is not TerrainCollider terrain || !terrain.terrainData) return false;
		var data = terrain.terrainData;
		var scale = data.heightmapScale;
		var min = bounds.min - terrain.transform.position;
		var max = bounds.max - terrain.transform.position;
		// Heightmap indices come from world offsets divided by heightmapScale, which only holds
		// for an unrotated, unscaled terrain.
		if (terrain.transform.rotation != Quaternion.identity
			|| terrain.transform.lossyScale != Vector3.one)
			return false;
		// Cells run from x0 to x1-1 and z0 to z1-1, and each also reads samples at x+1 and z+1, so
		// x1 and z1 must stay below the resolution. For example, with scale 2 and a box from x 3
		// to 7, x0 is 1 and x1 is 4, reading samples 1 through 4.
		int x0 = Mathf.FloorToInt(min.x / scale.x), z0 = Mathf.FloorToInt(min.z / scale.z);
		int x1 = Mathf.FloorToInt(max.x / scale.x) + 1, z1 = Mathf.FloorToInt(max.z / scale.z) + 1;
		if (x0 < 0 || z0 < 0 || x1 >= data.heightmapResolution || z1 >= data.heightmapResolution)
			return false;
		// Slopes are compared as rise over run, against the tangent of the groundable pitch
		// threshold.
		float maximumSlope = Mathf.Tan(
			GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad);
		for (int z = z0; z < z1; z++)
			for (int x = x0; x < x1; x++) {
				if (data.IsHole(x, z)) return false;
				float y00 = data.GetHeight(x, z), y10 = data.GetHeight(x + 1, z);
				float y01 = data.GetHeight(x, z + 1), y11 = data.GetHeight(x + 1, z + 1);
				// The steepest edge of each cell on each axis gives its gradient. For example,
				// scale 1 with steps of 0.6 in x and 0.8 in z gives a squared gradient of 1.0,
				// which passes at exactly 45 degrees.
				float riseX = Mathf.Max(Mathf.Abs(y10 - y00), Mathf.Abs(y11 - y01)) / scale.x;
				float riseZ = Mathf.Max(Mathf.Abs(y01 - y00), Mathf.Abs(y11 - y10)) / scale.z;
				if (riseX * riseX + riseZ * riseZ > maximumSlope * maximumSlope) return false;
			}
		return true;
	}

	/// <summary>
	/// Whether every prone pose along the turn fits, checked in steps of at most five degrees.
	/// </summary>
	internal static bool CanTurn(PlayerMovement p, CapsuleCollider source, Quaternion from, Quaternion to)
	{
		// A 12 degree turn gives three steps, at 4, 8 and 12 degrees, and a zero turn still checks
		// the target once; the starting pose is never tested.
		int steps = Mathf.Max(1, Mathf.CeilToInt(Quaternion.Angle(from, to) / 5f));
		for (int i = 1; i <= steps; i++)
			if (!Fits(p, source, BodyCapsule.Prone(p, Quaternion.Slerp(from, to, (float)i / steps))))
				return false;
		return true;
	}

	/// <summary>
	/// The nearest groundable support under the prone body. If the downward capsule sweep finds
	/// none, rays under both ends and the middle of the body pick the nearest support instead.
	/// </summary>
	internal static bool Support(
		PlayerMovement p, Quaternion rotation, float reach,
		out RaycastHit best, float raise = 0f)
	{
		// The sweep starts 0.08 above the body so a support it already touches still gives a
		// positive-distance hit. The cast length adds back that 0.08 and the skin, so it still
		// reaches reach below the body.
		var shape = BodyCapsule.Prone(p, rotation).Raised(raise);
		var above = Vector3.up * 0.08f;
		int n = Physics.CapsuleCastNonAlloc(
			shape.A + above, shape.B + above, shape.Radius - Skin,
			Vector3.down, Hits, 0.08f + reach + Skin,
			GameManager.LayerSettings.PlayerGroundableMask,
			QueryTriggerInteraction.Ignore);
		best = default;
		float nearest = float.PositiveInfinity, minY = Mathf.Cos(GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad);
		RaycastHit fallback = default;
		float fallbackDistance = float.PositiveInfinity;
		// This probe overwrites the shared Hits buffer, so it must run only after the capsule
		// sweep's hits have been read.
		void SampleSupport(Vector3 center)
		{
			// The ray starts on the body's axis, and radius / minY is the drop needed to touch the
			// steepest groundable slope, so any support within reach of the body lies on the ray.
			var radial = Physics.RaycastNonAlloc(
				center, Vector3.down, Hits,
				shape.Radius / minY + reach + Skin,
				GameManager.LayerSettings.PlayerGroundableMask,
				QueryTriggerInteraction.Ignore);
			if (radial == Hits.Length) return;
			for (int i = 0; i < radial; i++) {
				var hit = Hits[i];
				if (hit.normal.y < minY || !Blocks(p, p.UprightCollider, hit.collider)
					|| !CrouchSlide.CanApproach(p, hit)) continue;
				// Turns the axis distance into the gap the body would fall before touching that
				// slope: on flat ground with radius 0.3, a hit at 0.35 leaves a gap of 0.05.
				float radialDistance = hit.distance - shape.Radius / hit.normal.y;
				if (radialDistance > reach + Skin || radialDistance >= fallbackDistance) continue;
				fallback = hit;
				fallbackDistance = radialDistance;
			}
		}
		// A full buffer may have lost the nearest hit, so no support is reported and the ray
		// probes are skipped.
		if (n == Hits.Length) return false;
		for (int i = 0; i < n; i++) {
			var h = Hits[i];
			if (h.distance <= 0f || h.distance >= nearest || h.normal.y < minY
				|| !Blocks(p, p.UprightCollider, h.collider)
				|| !CrouchSlide.CanApproach(p, h)) continue;
			best = h;
			nearest = h.distance;
		}
		// The ray probes run only when the sweep found nothing, and they keep the smallest gap
		// across both ends and the middle of the body.
		if (best.collider) return true;
		SampleSupport(shape.A);
		SampleSupport((shape.A + shape.B) * .5f);
		SampleSupport(shape.B);
		best = fallback;
		return best.collider;
	}
}
