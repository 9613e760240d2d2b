/*
 * Works out, for one fixed step of a grounded slide over a static, unrotated, unscaled terrain
 * collider, which terrain contacts the physics step may drop or rewrite. Capture first checks that
 * the capsule still matches the captured shape. It then scans a window of at most 64 heightmap
 * vertices around the swept bounds for edges where the descent along the heading steepens. It
 * bounds the cell gradients and records a supported edge, a rear wall, a swept face contact and
 * resolved seams. The returned instance is read-only afterwards: Supported and HasSupportWitness
 * test contact pairs, ShouldIgnore takes two support flags as arguments, and TryResolveFace
 * rewrites a contact. Capture returns null when nothing needs handling.
 */
using UnityEngine;

namespace SourceGolf
{
    /// <summary>
    /// Records the heightmap edges and seams ahead of one sliding step over a terrain collider. It
    /// then decides which terrain contacts may be ignored, or replaced by the resolved face contact,
    /// so the slide is not caught on a seam between heightmap quads.
    /// </summary>
    internal sealed partial class SlideTerrainLip
    {
        /// <summary>
        /// Distance tolerance for matching reconstructed terrain points against collider queries.
        /// </summary>
        private const float MatchTolerance = 0.002f;
        /// <summary>
        /// Heightmap edges across the heading where the descending slope steepens ahead of them.
        /// </summary>
        private readonly System.Collections.Generic.List<(Vector3 a, Vector3 b)> edges;
        /// <summary>
        /// The capsule and travel captured for this step.
        /// </summary>
        private readonly BodyCapsule shape;
        /// <summary>
        /// The requested motion for this step; its horizontal part sets which contacts count as
        /// ahead and which normals face back into the slide.
        /// </summary>
        private readonly Vector3 travel;
        /// <summary>
        /// Unity's grounded ground normal. The witness normal of a sequential contact lies within
        /// floating-point error of this value and may not be bitwise identical.
        /// </summary>
        private readonly Vector3 supportNormal;
        /// <summary>
        /// Contact offsets, match tolerance and the rotation allowance; ShouldIgnore never drops a
        /// contact whose gap is within it.
        /// </summary>
        private readonly float contactMargin;
        /// <summary>
        /// Point of the first terrain hit of the travel sweep and the terrain normal there.
        /// </summary>
        private Vector3 firstPoint;
        /// <summary>
        /// Stays zero unless the sweep branch of Capture records a face, so a zero y here makes
        /// TryResolveFace skip the face path and turns off the vertex fallback when seams are
        /// resolved.
        /// </summary>
        private Vector3 faceNormal;
        /// <summary>
        /// Heightmap cell size, used by TryResolveFace to limit how far behind an edge the first
        /// hit may lie.
        /// </summary>
        private Vector3 cellSize;
        /// <summary>
        /// The contact reconstructed at the start of the travel sweep and its separation.
        /// </summary>
        private Vector3 facePoint;
        /// <summary>
        /// Positive when set, because the sweep branch only runs when the hit normal opposes the
        /// travel.
        /// </summary>
        private float faceSeparation;
        /// <summary>
        /// Whether every cell of the window descends along the heading.
        /// </summary>
        private bool safeVertices;
        /// <summary>
        /// Whether the slide sweep was found clear, so the gradient bounds below may mask contacts.
        /// </summary>
        private bool clearSweep;
        /// <summary>
        /// XZ gradient bounds over the swept cells and one cell around them.
        /// </summary>
        private Vector2 minGradient;
        /// <summary>
        /// Component-wise maximum over the same cells; a normal whose implied gradient falls
        /// outside both bounds by more than 0.001 cannot belong to any of these cells.
        /// </summary>
        private Vector2 maxGradient;
        /// <summary>
        /// The single edge found under the support plane, with the safety of its two ends, and the
        /// ground point that supports it.
        /// </summary>
        private (Vector3 a, Vector3 b, bool safeA, bool safeB)? supportedEdge;
        /// <summary>
        /// Ground point that HasSupportWitness compares contacts against; it is meaningful only
        /// while supportedEdge has a value.
        /// </summary>
        private Vector3 supportPoint;
        /// <summary>
        /// Point and normal of the terrain behind the capsule's rear end.
        /// </summary>
        private Vector3 rearPoint;
        /// <summary>
        /// Stays zero unless BackWallProof succeeds, and a zero normal can never pass the 0.995 dot
        /// test in Supported.
        /// </summary>
        private Vector3 rearNormal;
        /// <summary>
        /// Resolved seams in order, each with the safety of its two ends.
        /// </summary>
        private System.Collections.Generic.List<(Vector3 a, Vector3 b, bool safeA, bool safeB)> faceSeams;
        /// <summary>
        /// Normal, point and separation that replace a contact on a resolved seam.
        /// </summary>
        private Vector3 seamNormal;
        /// <summary>
        /// Reconstructed contact point at the sweep start, or the support-plane witness, depending
        /// on which Capture branch resolved the seams.
        /// </summary>
        private Vector3 seamPoint;
        /// <summary>
        /// Separation that goes with seamPoint; TryResolveFace returns it as the replacement
        /// separation.
        /// </summary>
        private float seamGap;
        /// <summary>
        /// Contact offsets plus match tolerance, without the rotation allowance.
        /// </summary>
        private float solverMargin;

        /// <summary>
        /// Only Capture builds instances; the remaining fields are filled in afterwards by Capture
        /// and its local functions.
        /// </summary>
        private SlideTerrainLip(
            System.Collections.Generic.List<(Vector3 a, Vector3 b)> edges,
            BodyCapsule shape,
            Vector3 travel,
            Vector3 normal,
            float margin
        ) {
            this.edges = edges;
            this.shape = shape;
            this.travel = travel;
            supportNormal = normal;
            contactMargin = margin;
        }

        /// <summary>
        /// Captures the terrain around a grounded slide over an unrotated, unscaled terrain collider.
        /// Returns null when nothing along the heading needs handling.
        /// </summary>
        internal static SlideTerrainLip Capture(
            PlayerMovement p,
            BodyCapsule shape,
            Vector3 travel,
            Bounds swept
        ) {
            // Every later height lookup builds world points as origin plus vertex index times cell
            // size, which only holds for a terrain with no rotation, unit scale and no rigidbody.
            if (p.GroundData.collider is not TerrainCollider floor
                || floor.attachedRigidbody
                || floor.transform.rotation != Quaternion.identity
                || floor.transform.lossyScale != Vector3.one
                || !floor.terrainData
                || !p.IsGrounded) {
                return null;
            }
            // Only the horizontal heading matters for the heightmap scan; purely vertical travel
            // gives a zero heading and nothing to do.
            var heading = Vector3.ProjectOnPlane(travel, Vector3.up).normalized;
            if (heading == Vector3.zero)
                return null;
            var data = floor.terrainData;
            var origin = floor.transform.position;
            var cell = data.heightmapScale;
            var body = p.PlayerInfo.Rigidbody;
            var capsule = p.UprightCollider;
            var capsuleTransform = capsule.transform;
            // The capsule must lie along its local Z axis with unit scale, so transform.forward
            // and height describe it directly, and its radius must match the captured shape within
            // 2 mm.
            if (
                capsule.direction != 2
                || (capsuleTransform.lossyScale - Vector3.one).sqrMagnitude > 1e-8f
                || Mathf.Abs(shape.Radius - capsule.radius) > MatchTolerance
            ) {
                return null;
            }
            // Rebuilds the capsule from its current transform; contacts are later tested against
            // this shape, not against the one passed in.
            var currentShape = new BodyCapsule(
                capsuleTransform.TransformPoint(capsule.center),
                capsuleTransform.forward,
                capsule.height,
                capsule.radius
            );
            // When both ends match the shape passed in within 2 mm, the caller's swept bounds and
            // the collected edges are kept; otherwise the bounds are rebuilt from the current
            // capsule.
            bool consecutive = (
                    currentShape.A - shape.A
                ).sqrMagnitude <= MatchTolerance * MatchTolerance
                && (currentShape.B - shape.B).sqrMagnitude <= MatchTolerance * MatchTolerance;
            shape = currentShape;
            if (!consecutive) {
                // Bounds of both ends at the start and end of the travel, grown by twice the
                // radius plus both contact offsets.
                swept = new(shape.A, Vector3.zero);
                swept.Encapsulate(shape.B);
                swept.Encapsulate(shape.A + travel);
                swept.Encapsulate(shape.B + travel);
                swept.Expand(
                    2 * (shape.Radius + capsule.contactOffset + floor.contactOffset)
                );
            }
            // Heightmap cells covered by the swept bounds.
            var min = swept.min - origin;
            var max = swept.max - origin;
            // Floor and ceiling make the window cover every touched cell. With origin 0, cell.x 2,
            // min.x 5.3 and max.x 8.1 this gives x0 2 and x1 5, four vertex columns. The window
            // must also keep one vertex clear of every domain edge and hold at most 64 vertices,
            // for example 8 by 8; the long product cannot overflow.
            int x0 = Mathf.FloorToInt(min.x / cell.x);
            int z0 = Mathf.FloorToInt(min.z / cell.z);
            int x1 = Mathf.CeilToInt(max.x / cell.x);
            int z1 = Mathf.CeilToInt(max.z / cell.z);
            // A window touching the domain edge would clamp its boundary vertex back to an adjacent
            // height, inventing equality-height witnesses for terrain whose neighboring quad rises.
            if (
                x0 < 1
                || z0 < 1
                || x1 + 1 >= data.heightmapResolution
                || z1 + 1 >= data.heightmapResolution
                || (long)(x1 - x0 + 1) * (z1 - z0 + 1) > 64L
            ) {
                return null;
            }
            // Angular velocity may displace either capsule end between fixed steps. Bound the swing
            // of either end about the body center of mass.
            var centerOfMass = body.worldCenterOfMass;
            float rotationRadius = Mathf.Max(
                Vector3.Distance(centerOfMass, shape.A),
                Vector3.Distance(centerOfMass, shape.B)
            );
            // Arc an end can travel in one fixed step; with a 1 m lever, 2 rad/s and a 0.02 s step
            // it is 0.04 m, which also turns off the support-witness and sweep branches because it
            // exceeds MatchTolerance.
            float rotationAllowance = (
                rotationRadius * body.angularVelocity.magnitude * Time.fixedDeltaTime
            );
            // Contact offsets of both colliders plus the match tolerance and the rotation allowance.
            float margin = (
                capsule.contactOffset + floor.contactOffset + MatchTolerance + rotationAllowance
            );

            // Stays null until CollectEdge finds an edge, so null means no edge was found.
            var edges = default(System.Collections.Generic.List<(Vector3, Vector3)>);
            bool maySteepen = false;
            for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++) {
                // Edges running along X are crossed by motion along Z and are stepped from behind
                // to ahead by the sign of heading.z; x stops one short of x1 so both ends stay in
                // the window.
                if (x < x1 && heading.z != 0f)
                    CollectEdge(x, z, 1, 0, 0, heading.z > 0f ? 1 : -1);
                if (z < z1 && heading.x != 0f)
                    CollectEdge(x, z, 0, 1, heading.x > 0f ? 1 : -1, 0);
            }
            // Neither a steepening edge nor a possible steepening anywhere in the window means the
            // slide needs no handling.
            if (edges == null && !maySteepen)
                return null;

            // A non-consecutive step drops the collected edges, so only the gradient, sweep and
            // seam results of this step remain.
            if (!consecutive || edges == null)
                edges = new();
            var lip = new SlideTerrainLip(edges, shape, travel, p.GroundData.normal, margin);
            // Same sum as the stored margin but without the rotation allowance; TryResolveFace
            // uses it as its lower gap bound and the support-plane branch uses it to accept the
            // witness.
            lip.solverMargin = (
                capsule.contactOffset + floor.contactOffset + MatchTolerance
            );
            // The support-witness search needs edges and only runs when rotation cannot move the
            // capsule by more than the match tolerance.
            if (edges.Count != 0 && rotationAllowance < MatchTolerance)
                SupportWitnesses();
            // Must run before any branch that reads safeVertices or the gradient bounds; infinity
            // marks a hole or a too-steep cell.
            float maximumGradient = Gradients(
                out lip.minGradient, out lip.maxGradient
            );
            // Strictly negative means every cell descends along the heading; an infinite result
            // gives false.
            lip.safeVertices = maximumGradient < 0f;
            // Downhill travel over a confident window: test the slide sweep, else look for a back wall.
            if (
                edges.Count != 0
                && !float.IsPositiveInfinity(maximumGradient)
                && Vector3.Dot(heading, lip.supportNormal) > 0f
            ) {
                // A positive dot means the support normal leans along the heading, so the slide
                // goes downhill; only then can a clear sweep enable gradient masking in
                // ShouldIgnore.
                lip.clearSweep = ProneCollision.ClearSlideSweep(
                    p, lip.shape, travel, MatchTolerance + rotationAllowance
                );
                // A blocked sweep still gets a chance to record a rear wall for Supported.
                if (!lip.clearSweep)
                    BackWallProof();
            }
            if (
                lip.safeVertices
                && rotationAllowance < MatchTolerance
                && !ProneCollision.OverlapsFloor(p, shape, floor)
                && ProneCollision.SweepToFloor(p, shape, travel, floor, out var first)
                && Vector3.Dot(first.normal, heading) > 0f
                && Vector3.Dot(first.normal, travel) < 0f
                // The sweep hit must be confirmed by a vertical ray with the same normal.
                && floor.Raycast(
                    new(first.point + Vector3.up * 0.05f, Vector3.down), out var reached, 0.1f
                )
                && Vector3.Dot(reached.normal, first.normal) > 0.99999f
                && Vector3.Distance(reached.point, first.point) < MatchTolerance
            ) {
                // Fraction of the travel at which the sweep hit. For a 0.5 m travel hit after 0.2
                // m this is 0.4, and with travel·normal of -0.25 the separation at the sweep start
                // is 0.4 × 0.25 = 0.1.
                float distance = first.distance / travel.magnitude;
                lip.firstPoint = first.point;
                lip.faceNormal = reached.normal;
                lip.cellSize = cell;
                // Contact point and separation carried back to the start of the sweep.
                lip.facePoint = first.point - distance * travel;
                // Positive, because this branch requires the hit normal to oppose the travel.
                lip.faceSeparation = -distance * Vector3.Dot(travel, first.normal);
                // The hit point is the plane witness, while the contact at the sweep start becomes
                // the replacement carried by any seam found.
                Resolve(first.point, reached.normal, lip.facePoint, lip.faceSeparation);
            }
            else if (
                !float.IsPositiveInfinity(maximumGradient)
                && Vector3.Dot(lip.supportNormal, heading) >= 0f
            ) {
                // Without a sweep hit, the lower capsule end on the support plane is the witness.
                var n = lip.supportNormal;
                // Picks the capsule end lying lower along the support normal; its sphere bottom is
                // the deepest point against the plane.
                var lower = Vector3.Dot(shape.A - shape.B, n) <= 0f
                    ? shape.A
                    : shape.B;
                var witness = lower - n * shape.Radius;
                // Signed distance of that sphere bottom from the plane through Unity's ground
                // point.
                float raw = Vector3.Dot(witness - p.GroundData.point, n);
                // Only a witness within the contact offsets and tolerance counts as touching the
                // reported ground.
                bool reportedPoint = Mathf.Abs(raw) <= lip.solverMargin;
                if (reportedPoint) {
                    // Projects the witness onto the support plane so the seam search starts on the
                    // surface.
                    var point = witness - raw * n;
                    if (SeamReached(point, n))
                        Resolve(point, n, witness, raw);
                }
            }
            // With no edges and no seams the instance would change no contact, so null is returned
            // instead.
            if (edges.Count <= 0 && lip.faceSeams == null)
                return null;
            return lip;

            // Whether a vertical ray at the point hits the terrain there with the given normal.
            bool SeamReached(Vector3 point, Vector3 normal) {
                // The ray starts 5 cm above the point and reaches 5 cm below it; the hit must
                // share the normal almost exactly (about 0.26° at 0.99999) and lie within 2 mm.
                return floor.Raycast(
                        new(point + Vector3.up * 0.05f, Vector3.down), out var hit, 0.1f
                    )
                    && Vector3.Dot(normal, hit.normal) > 0.99999f
                    && Vector3.Distance(point, hit.point) <= MatchTolerance;
            }

            // Resolves the seams of the cell holding the witness on the plane through it.
            void Resolve(Vector3 witness, Vector3 normal, Vector3 point, float gap) {
                // Cell index of the witness; it must fall in a full cell of the window, so cx
                // stops one short of x1.
                int cx = Mathf.FloorToInt((witness.x - origin.x) / cell.x);
                int cz = Mathf.FloorToInt((witness.z - origin.z) / cell.z);
                if (cx < x0 || cx >= x1 || cz < z0 || cz >= z1)
                    return;
                // The seam examined is the cell side the heading leaves through: row cz + 1 when
                // moving toward +Z, row cz otherwise, running one cell along X.
                if (heading.z != 0f)
                    ResolveSeam(cx, cz + (heading.z > 0f ? 1 : 0), 1, 0, 0, (int)Mathf.Sign(heading.z));
                if (heading.x != 0f)
                    ResolveSeam(cx + (heading.x > 0f ? 1 : 0), cz, 0, 1, (int)Mathf.Sign(heading.x), 0);

                // World position of a heightmap vertex, valid because Capture required an
                // unrotated, unscaled terrain.
                Vector3 Vertex(int vx, int vz) {
                    return origin + new Vector3(vx * cell.x, data.GetHeight(vx, vz), vz * cell.z);
                }

                // Below means no more than 2 mm above the plane through the witness.
                bool Below(int vx, int vz) {
                    return Vector3.Dot(Vertex(vx, vz) - witness, normal) <= MatchTolerance;
                }

                // A vertex is safe when it and all its neighbors lie on or below the plane, and every
                // diagonal neighbor above it is cut off by a confirmed crossing diagonal.
                bool SafeVertex(int vx, int vz) {
                    // Vertices outside the window are never safe, because their surroundings were
                    // not bounded by Gradients.
                    if (vx < x0 || vx > x1 || vz < z0 || vz > z1)
                        return false;
                    if (!Below(vx, vz))
                        return false;
                    foreach (int step in Directions) {
                        if (!Below(vx + step, vz) || !Below(vx, vz + step))
                            return false;
                    }
                    // Each diagonal neighbor above the plane must be cut off: the two midpoints of
                    // the quad must differ by more than 4 mm, and a ray must hit the crossing
                    // midpoint, so the terrain there follows the crossing diagonal.
                    foreach (int sx in Directions)
                    foreach (int sz in Directions) {
                        if (Below(vx + sx, vz + sz))
                            continue;
                        // Midpoint of the diagonal from this vertex to the raised neighbor.
                        var diagonal = (Vertex(vx, vz) + Vertex(vx + sx, vz + sz)) * 0.5f;
                        var crossing = (Vertex(vx + sx, vz) + Vertex(vx, vz + sz)) * 0.5f;
                        if (
                            Mathf.Abs(diagonal.y - crossing.y) <= 0.004f
                            || !floor.Raycast(
                                new(crossing + Vector3.up * 0.05f, Vector3.down), out var hit, 0.1f
                            )
                            || Vector3.Distance(hit.point, crossing) > MatchTolerance
                        ) {
                            return false;
                        }
                    }
                    return true;
                }

                // Accepts the seam from (sx, sz) along (ex, ez) when both its ends lie on the plane,
                // the plane continues behind it and the terrain ahead drops below it.
                void ResolveSeam(int sx, int sz, int ex, int ez, int dx, int dz) {
                    var start = Vertex(sx, sz);
                    var end = Vertex(sx + ex, sz + ez);
                    // Both seam ends must lie within 2 mm of the plane, so the seam sits on the
                    // face being slid over.
                    if (
                        Mathf.Abs(Vector3.Dot(start - witness, normal)) > MatchTolerance
                        || Mathf.Abs(Vector3.Dot(end - witness, normal)) > MatchTolerance
                    ) {
                        return;
                    }
                    var middle = (start + end) * 0.5f;
                    // An eighth of a cell across the seam in the heading direction, used to probe
                    // both sides.
                    var step = new Vector3(dx * cell.x, 0f, dz * cell.z) * 0.125f;
                    var behind = middle - step;
                    // Moves the probe vertically onto the plane, so SeamReached tests whether the
                    // terrain behind the seam is the same face.
                    behind.y -= Vector3.Dot(behind - witness, normal) / normal.y;
                    if (!SeamReached(behind, normal))
                        return;
                    var ahead = middle + step;
                    // The ray ahead starts one cell plus tolerance above the probe and reaches as
                    // far below, so a drop of up to about that depth is found.
                    float reach = Mathf.Max(cell.x, cell.z) + MatchTolerance;
                    // Ahead, the terrain must be at least 2 mm below the plane and its normal must
                    // lean along the heading, so the seam is a true drop-off and not a rise.
                    if (
                        !floor.Raycast(
                            new(ahead + Vector3.up * reach, Vector3.down), out var hit, reach * 2f
                        )
                        || Vector3.Dot(hit.point - witness, normal) >= -MatchTolerance
                        || Vector3.Dot(hit.normal, heading) <= 0f
                    ) {
                        return;
                    }
                    // A second probe halfway between the witness and the rear probe must also be
                    // on the face, so the plane spans from the witness to the seam.
                    if (!SeamReached((witness + behind) * 0.5f, normal))
                        return;
                    lip.faceSeams ??= new();
                    // Only a recorded sweep face with every cell descending lets ClearsEdge stand
                    // in for a failed vertex test.
                    bool vertexFallback = lip.faceNormal.y > 0f && lip.safeVertices;
                    bool safeStart = SafeVertex(sx, sz) || vertexFallback && lip.ClearsEdge(start, start);
                    bool safeEnd = SafeVertex(sx + ex, sz + ez) || vertexFallback && lip.ClearsEdge(end, end);
                    lip.faceSeams.Add((start, end, safeStart, safeEnd));
                    // These three values come from the single Resolve call, so every seam added in
                    // it shares them.
                    lip.seamNormal = normal;
                    lip.seamPoint = point;
                    lip.seamGap = gap;
                    // Diagonals at both seam ends are added too, so contacts on them resolve like
                    // the seam itself.
                    AddDiagonals(sx, sz);
                    AddDiagonals(sx + ex, sz + ez);
                }

                // Adds the confirmed diagonals of the quads around a seam end lying on the plane.
                void AddDiagonals(int vx, int vz) {
                    foreach (int sx in Directions)
                    foreach (int sz in Directions) {
                        int nx = vx + sx;
                        int nz = vz + sz;
                        // All four quad corners must be in the window and on or below the plane.
                        if (
                            nx < x0 || nx > x1 || nz < z0 || nz > z1
                            || !Below(vx, vz) || !Below(nx, vz) || !Below(vx, nz) || !Below(nx, nz)
                        ) {
                            continue;
                        }
                        var near = Vertex(vx, vz);
                        var far = Vertex(nx, nz);
                        var middle = (near + far) * 0.5f;
                        // A ray at the diagonal midpoint must meet the terrain within 2 mm, so the
                        // surface runs through that diagonal.
                        if (
                            floor.Raycast(
                                new(middle + Vector3.up * 0.05f, Vector3.down), out var hit, 0.1f
                            )
                            && Vector3.Distance(middle, hit.point) <= MatchTolerance
                        ) {
                            lip.faceSeams.Add((near, far, SafeVertex(vx, vz), SafeVertex(nx, nz)));
                        }
                    }
                }
            }

            // Records the terrain under the capsule's rear end when it faces forward and the travel
            // moves away from it.
            void BackWallProof() {
                // The rear end is the one behind along the heading, and forward points from it to
                // the front end.
                bool aAhead = Vector3.Dot(shape.A - shape.B, heading) > 0f;
                var rear = aAhead ? shape.B : shape.A;
                var forward = aAhead ? shape.A - shape.B : shape.B - shape.A;
                // Cosine of the steepest groundable pitch; a downward ray of radius plus 6 mm
                // divided by it reaches a plane up to that pitch under the end.
                float cosine = Mathf.Cos(
                    GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad
                );
                // The plane below must be groundable, lean toward the capsule's forward direction,
                // and the travel must leave it by at least the rotation allowance.
                if (
                    !floor.Raycast(new(rear, Vector3.down), out var below, (shape.Radius + 0.006f) / cosine)
                    || below.normal.y < cosine
                    || Vector3.Dot(forward, below.normal) <= 0f
                    || Vector3.Dot(travel, below.normal) < rotationAllowance
                ) {
                    return;
                }
                // Foot of the perpendicular from the rear sphere center to the plane below.
                var contact = rear - Vector3.Dot(rear - below.point, below.normal) * below.normal;
                // The rear sphere must rest on that plane within 6 mm, and a vertical ray must
                // find the same face at the foot point.
                if (
                    Mathf.Abs(Vector3.Distance(rear, contact) - shape.Radius) > 0.006f
                    || !floor.Raycast(
                        new(contact + Vector3.up * 0.05f, Vector3.down), out var hit, 0.1f
                    )
                    || Vector3.Distance(hit.point, contact) > MatchTolerance
                    || Vector3.Dot(hit.normal, below.normal) < 0.99999f
                ) {
                    return;
                }
                lip.rearPoint = hit.point;
                lip.rearNormal = hit.normal;
            }

            // Finds the one collected edge lying on the support plane under the ground point.
            void SupportWitnesses() {
                // Unity's reported ground point; it must be confirmed on the terrain with the
                // support normal before any edge can be supported.
                var point = p.GroundData.point;
                var n = lip.supportNormal;
                // Travel must stay in the support plane within 2 mm, so the support does not
                // change over the step.
                if (
                    Mathf.Abs(Vector3.Dot(travel, n)) > MatchTolerance
                    || !floor.Raycast(
                        new(point + Vector3.up * 0.05f, Vector3.down), out var ground, 0.1f
                    )
                    || Vector3.Dot(ground.normal, n) < 0.99999f
                    || Vector3.Distance(point, ground.point) > MatchTolerance
                ) {
                    return;
                }
                var axis = shape.B - shape.A;
                // A degenerate capsule axis leaves no closest point to test.
                if (axis.sqrMagnitude < 1e-6f)
                    return;
                // The capsule's closest point, pushed out along the normal, must meet the ground point.
                var closest = shape.A + Mathf.Clamp01(
                    Vector3.Dot(point - shape.A, axis) / axis.sqrMagnitude
                ) * axis;
                // 3.6e-5 is 6 mm squared: the capsule surface under its closest point must meet
                // the ground point within 6 mm.
                if ((closest - shape.Radius * n - point).sqrMagnitude > 3.6e-5f)
                    return;
                foreach (var (a, b) in edges) {
                    // An edge whose ends differ in x runs along X, is crossed along Z, and steps
                    // by the sign of heading.z.
                    bool alongX = (b - a).x != 0f;
                    int dx = alongX ? 0 : (int)Mathf.Sign(heading.x);
                    int dz = alongX ? (int)Mathf.Sign(heading.z) : 0;
                    int x = Mathf.RoundToInt((a.x - origin.x) / cell.x);
                    int z = Mathf.RoundToInt((a.z - origin.z) / cell.z);
                    int ex = alongX ? 1 : 0;
                    int ez = alongX ? 0 : 1;
                    // Distance from the ground point forward to the edge, in cells, counted along
                    // the step direction.
                    float depth = alongX
                        ? (a.z - point.z) * dz / cell.z
                        : (a.x - point.x) * dx / cell.x;
                    // Position of the ground point along the edge in cells from a; both it and
                    // depth must be strictly between 0 and 1.
                    float offset = alongX
                        ? (point.x - a.x) / cell.x
                        : (point.z - a.z) / cell.z;
                    // The edge must lie on the support plane and the two vertices one step ahead
                    // of its ends must not rise above it.
                    if (
                        depth <= 0f || depth >= 1f || offset <= 0f || offset >= 1f
                        || Mathf.Abs(Vector3.Dot(a - point, n)) > MatchTolerance
                        || Mathf.Abs(Vector3.Dot(b - point, n)) > MatchTolerance
                        || !BelowSupport(x + dx, z + dz)
                        || !BelowSupport(x + ex + dx, z + ez + dz)
                    ) {
                        continue;
                    }
                    // The ground point must lie in a triangle behind the edge that is on the plane.
                    bool onFace = false;
                    // Each quad behind the edge splits into two candidate triangles: k 0 uses the
                    // back vertex behind a and covers offsets up to 1 − depth, k 1 uses the one
                    // behind b and covers offsets from depth. With depth 0.25 and offset 0.5 both
                    // qualify, and the ray at the centroid decides.
                    for (int k = 0; k <= 1; k++) {
                        var back = Corner(x - dx + k * ex, z - dz + k * ez);
                        if (
                            Mathf.Abs(Vector3.Dot(back - point, n)) > MatchTolerance
                            || offset < k * depth
                            || offset > 1f - (1 - k) * depth
                        ) {
                            continue;
                        }
                        // The triangle counts only when a ray at its centroid finds the support
                        // normal within 2 mm.
                        var centroid = (a + b + back) / 3f;
                        if (
                            floor.Raycast(
                                new(centroid + Vector3.up * 0.05f, Vector3.down), out var hit, 0.1f
                            )
                            && Vector3.Dot(hit.normal, n) > 0.99999f
                            && Vector3.Distance(centroid, hit.point) < MatchTolerance
                        ) {
                            onFace = true;
                        }
                    }
                    if (!onFace)
                        continue;
                    // A second supported edge makes the support ambiguous.
                    if (lip.supportedEdge.HasValue) {
                        // Clears the first find too, so ShouldIgnore never masks an edge chosen
                        // among several.
                        lip.supportedEdge = null;
                        return;
                    }
                    lip.supportPoint = point;
                    // SideSafe(-1) tests the a end and SideSafe(1) the b end.
                    lip.supportedEdge = (a, b, SideSafe(-1), SideSafe(1));

                    // An edge end is safe when the cells beside it lie below the plane and hold no hole.
                    bool SideSafe(int side) {
                        // vx, vz is the vertex at the chosen end and ox, oz the next vertex beyond
                        // it along the edge.
                        int far = side > 0 ? 1 : 0;
                        int vx = x + far * ex;
                        int vz = z + far * ez;
                        int ox = vx + side * ex;
                        int oz = vz + side * ez;
                        // r steps behind, along and ahead of the edge; both vertex rows must stay
                        // on or below the plane.
                        for (int r = -1; r <= 1; r++) {
                            if (
                                !BelowSupport(vx + r * dx, vz + r * dz)
                                || !BelowSupport(ox + r * dx, oz + r * dz)
                            ) {
                                return false;
                            }
                            // For r -1 and 0 the cell index picks the cell behind and the cell
                            // ahead of the edge, between the end vertex and its outer neighbor;
                            // for dz 1 the z offsets are -1 and 0.
                            if (
                                r < 1
                                && data.IsHole(
                                    Mathf.Min(vx, ox) + Mathf.Min(r * dx, (r + 1) * dx),
                                    Mathf.Min(vz, oz) + Mathf.Min(r * dz, (r + 1) * dz)
                                )
                            ) {
                                return false;
                            }
                        }
                        return true;
                    }
                }

                Vector3 Corner(int cx, int cz) {
                    return origin + new Vector3(cx * cell.x, data.GetHeight(cx, cz), cz * cell.z);
                }

                // A corner counts as below when it is no more than 2 mm above the support plane.
                bool BelowSupport(int cx, int cz) {
                    return Vector3.Dot(Corner(cx, cz) - point, n) <= MatchTolerance;
                }
            }

            // Bounds the XZ gradients of the cells around the window and returns the steepest
            // gradient along the heading. Returns infinity for holes or cells too steep to ground on.
            float Gradients(out Vector2 minimum, out Vector2 maximum) {
                float steepest = float.NegativeInfinity;
                minimum = Vector2.positiveInfinity;
                maximum = Vector2.negativeInfinity;
                // Tangent of the steepest groundable pitch; with 45° the limit is 1.
                float limit = Mathf.Tan(
                    GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad
                );
                // Starting one cell below x0 and z0 covers every cell touching the window, one
                // ring outside it.
                for (int gx = x0 - 1; gx <= x1; gx++)
                for (int gz = z0 - 1; gz <= z1; gz++) {
                    if (data.IsHole(gx, gz))
                        return float.PositiveInfinity;
                    float h00 = data.GetHeight(gx, gz);
                    float h10 = data.GetHeight(gx + 1, gz);
                    float h01 = data.GetHeight(gx, gz + 1);
                    float h11 = data.GetHeight(gx + 1, gz + 1);
                    // Each cell contributes the slopes of its four sides, two along X and two
                    // along Z.
                    float slopeX0 = (h10 - h00) / cell.x;
                    float slopeX1 = (h11 - h01) / cell.x;
                    float slopeZ0 = (h01 - h00) / cell.z;
                    float slopeZ1 = (h11 - h10) / cell.z;
                    // Upper bound of the cell's descent rate along the heading, taking the larger
                    // side in each axis.
                    float alongHeading = Mathf.Max(slopeX0 * heading.x, slopeX1 * heading.x)
                        + Mathf.Max(slopeZ0 * heading.z, slopeZ1 * heading.z);
                    // The upper bound of squared slope must stay under tan². With limit 1, side
                    // slopes of 0.8 and 0.7 give 0.64 + 0.49 = 1.13, so the window is rejected.
                    if (
                        Mathf.Max(slopeX0 * slopeX0, slopeX1 * slopeX1)
                        + Mathf.Max(slopeZ0 * slopeZ0, slopeZ1 * slopeZ1) >= limit * limit
                    ) {
                        return float.PositiveInfinity;
                    }
                    // The bounds are only meaningful when the scan completes; an early infinity
                    // return leaves them partial.
                    minimum = Vector2.Min(
                        minimum, new Vector2(Mathf.Min(slopeX0, slopeX1), Mathf.Min(slopeZ0, slopeZ1))
                    );
                    maximum = Vector2.Max(
                        maximum, new Vector2(Mathf.Max(slopeX0, slopeX1), Mathf.Max(slopeZ0, slopeZ1))
                    );
                    steepest = Mathf.Max(steepest, alongHeading);
                }
                return steepest;
            }

            // Collects the edge from (x, z) along (ex, ez) when the descent along the heading
            // steepens from behind it (dx, dz) to ahead of it.
            void CollectEdge(int x, int z, int ex, int ez, int dx, int dz) {
                // The cells on both sides of the edge are checked for holes; their indices are the
                // lower corners of the cell behind and the cell ahead.
                int ax = x + ex, az = z + ez;
                if (
                    data.IsHole(Mathf.Min(x, x - dx), Mathf.Min(z, z - dz))
                    || data.IsHole(Mathf.Min(x, x + dx), Mathf.Min(z, z + dz))
                ) {
                    return;
                }
                float a = data.GetHeight(x, z), b = data.GetHeight(ax, az);
                // along turns the height change along the edge into the heading's share of that
                // axis; across does the same for the step across the edge.
                float along = ex != 0 ? heading.x / cell.x : heading.z / cell.z;
                float across = Mathf.Abs(
                    dx != 0 ? heading.x / cell.x : heading.z / cell.z
                );
                // v0 and v1 are descent rates along the heading for the triangles behind the edge
                // at each end, v2 and v3 for those ahead.
                float alongSlope = (b - a) * along;
                float v0 = alongSlope + across * (a - data.GetHeight(x - dx, z - dz));
                float v1 = alongSlope + across * (b - data.GetHeight(ax - dx, az - dz));
                float v2 = alongSlope + across * (data.GetHeight(x + dx, z + dz) - a);
                float v3 = alongSlope + across * (data.GetHeight(ax + dx, az + dz) - b);
                // Marks a window where the heading might start to descend faster ahead; this alone
                // keeps Capture from returning null.
                if (Mathf.Min(v0, v1) <= 0f && Mathf.Min(v2, v3) < Mathf.Min(0f, Mathf.Max(v0, v1)) - 0.001f)
                    maySteepen = true;
                // An edge is kept only if both rates behind are below -0.001 and both ahead are
                // steeper still. For heading +Z, one-unit cells and heights 10.1, 10, 9.7 the
                // rates are -0.1 and -0.3, so the edge is kept.
                if (Mathf.Max(v0, v1) >= -0.001f || Mathf.Max(v2, v3) >= Mathf.Min(v0, v1) - 0.001f)
                    return;
                var pa = origin + new Vector3(x * cell.x, a, z * cell.z);
                var pb = origin + new Vector3(ax * cell.x, b, az * cell.z);
                edges ??= new();
                edges.Add((pa, pb));
            }
        }

        /// <summary>
        /// Whether any contact of the pair lies on the support plane, or on the recorded back wall
        /// at the recorded rear point.
        /// </summary>
        internal bool Supported(ModifiableContactPair pair, float sign) {
            // The sign flips the pair normal so it is read from the same side as the support
            // normal, whichever collider the pair lists first.
            for (int i = 0; i < pair.contactCount; i++) {
                float separation = pair.GetSeparation(i);
                Vector3 normal = pair.GetNormal(i) * sign;
                // Contacts more than 6 mm apart are not support.
                if (separation > 0.006f)
                    continue;
                // A normal within about 5.7° of the support normal counts as support at any
                // position.
                if (Vector3.Dot(normal, supportNormal) > 0.995f)
                    return true;
                // A rear-wall contact must also not overlap by more than 6 mm, and its projection
                // onto the surface must lie within 6 mm of the recorded rear point.
                if (
                    separation >= -0.006f
                    && Vector3.Dot(normal, rearNormal) > 0.995f
                    && (
                        pair.GetPoint(i) - separation * normal - rearPoint
                    ).sqrMagnitude <= 3.6e-5f
                ) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a contact of the pair lies on the support plane at the recorded support point.
        /// </summary>
        internal bool HasSupportWitness(ModifiableContactPair pair, float sign)
        {
            // Without a single supported edge there is no support point to match.
            if (!supportedEdge.HasValue)
                return false;
            for (int i = 0; i < pair.contactCount; i++) {
                float separation = pair.GetSeparation(i);
                Vector3 normal = pair.GetNormal(i) * sign;
                // The contact must be within 6 mm of touching and within about 5.7° of the support
                // normal.
                if (
                    Mathf.Abs(separation) <= 0.006f
                    && Vector3.Dot(normal, supportNormal) > 0.995f
                    // Within 6 mm of the recorded support point.
                    && (
                        pair.GetPoint(i) - separation * normal - supportPoint
                    ).sqrMagnitude < 3.6e-5f
                ) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a terrain contact ahead of the capsule may be ignored: its normal lies outside
        /// the gradient range of a clear sweep, or it touches the supported edge or a single
        /// collected edge that the capsule clears.
        /// </summary>
        internal bool ShouldIgnore(
            Vector3 point,
            Vector3 normal,
            float gap,
            bool hasSupport,
            bool hasSupportWitness
        ) {
            // Contacts within the contact margin, and contacts facing down, are never ignored.
            if (gap <= contactMargin || normal.y <= 0f)
                return false;
            // Point on the terrain, found by stepping back by the gap along the normal.
            var witness = point - gap * normal;
            // Only contacts ahead of the capsule center along the travel are considered.
            var radial = witness - 0.5f * (shape.A + shape.B);
            // Contacts level with or behind the capsule center along the travel are kept.
            if (radial.x * travel.x + radial.z * travel.z <= 0f)
                return false;
            // A clear sweep masks every normal outside the gradient bounds of the swept cells.
            if (clearSweep) {
                // The normal's implied gradient is (−x, −z)/y; for normal (0, 0.8, −0.6) it is (0,
                // 0.75).
                var gradient = new Vector2(-normal.x, -normal.z) / normal.y;
                if (
                    gradient.x < minGradient.x - 0.001f
                    || gradient.x > maxGradient.x + 0.001f
                    || gradient.y < minGradient.y - 0.001f
                    || gradient.y > maxGradient.y + 0.001f
                ) {
                    return true;
                }
            }
            // Beyond this point, a contact must have support and face back against the horizontal
            // travel.
            bool drop = hasSupport && normal.x * travel.x + normal.z * travel.z < 0f;
            if (!drop)
                return false;
            // The contact point must sit on the capsule surface for its normal, so it is not a
            // contact of another shape.
            if (!OnCapsule(point, normal))
                return false;
            // A contact on the supported edge is masked; its ends only where they are safe.
            if (hasSupportWitness && supportedEdge.HasValue) {
                var (a, b, safeA, safeB) = supportedEdge.Value;
                var segment = b - a;
                // u is the clamped position along the supported edge; near an end, within 2 mm of
                // its length, that end must be safe.
                float u = Mathf.Clamp01(Vector3.Dot(witness - a, segment) / segment.sqrMagnitude);
                float tolerance = MatchTolerance / segment.magnitude;
                if (
                    (u > tolerance || safeA)
                    && (u < 1f - tolerance || safeB)
                    && (a + u * segment - witness).sqrMagnitude <= MatchTolerance * MatchTolerance
                ) {
                    return true;
                }
            }
            // Index of the single edge whose interior holds the witness; -1 while none is found.
            int match = -1;
            for (int i = 0; i < edges.Count; i++) {
                var (a, b) = edges[i];
                var segment = b - a;
                // u is not clamped, so witnesses beyond either end give values outside 0 to 1.
                float u = Vector3.Dot(witness - a, segment) / segment.sqrMagnitude;
                // Contacts at an edge end are masked only when that vertex is cleared.
                float tolerance = MatchTolerance / segment.magnitude;
                // Near an end, only a witness at that vertex itself, within 2 mm, and a vertex
                // that ClearsEdge accepts, lets the contact be masked.
                if (safeVertices && (u <= tolerance || u >= 1f - tolerance)) {
                    var safeEnd = u < 0.5f ? a : b;
                    if (
                        (witness - safeEnd).sqrMagnitude <= MatchTolerance * MatchTolerance
                        && ClearsEdge(safeEnd, safeEnd)
                    ) {
                        return true;
                    }
                }
                // A contact inside more than one edge is ambiguous and kept.
                bool interior = u > tolerance && u < 1f - tolerance;
                if (interior && (a + u * segment - witness).sqrMagnitude <= MatchTolerance * MatchTolerance) {
                    if (match >= 0)
                        return false;
                    match = i;
                }
            }
            // The single matching edge is masked only when ClearsEdge accepts the whole edge.
            return match >= 0 && ClearsEdge(edges[match].a, edges[match].b);
        }

        /// <summary>
        /// Replaces a contact on a resolved seam by the seam contact, or a contact on the entered
        /// face behind a collected edge by the recorded face contact.
        /// </summary>
        internal bool TryResolveFace(
            Vector3 point,
            Vector3 normal,
            float gap,
            out Vector3 resolvedPoint,
            out Vector3 resolvedNormal,
            out float separation
        ) {
            // The outputs start as the face contact, so a true return from the face path carries
            // it unchanged.
            resolvedPoint = facePoint;
            resolvedNormal = faceNormal;
            separation = faceSeparation;
            // Terrain-side point of the contact, and its offset from the capsule center for the
            // ahead test.
            var witness = point - normal * gap;
            var radial = witness - 0.5f * (shape.A + shape.B);
            // Contacts ahead of the capsule, on its surface, with a normal outside the gradient
            // bounds, are resolved against the seams.
            if (
                faceSeams != null
                && gap > solverMargin
                && normal.y > 0f
                && gap <= contactMargin - Vector3.Dot(travel, normal)
                && radial.x * travel.x + radial.z * travel.z > 0f
                && OnCapsule(point, normal)
            ) {
                var gradient = new Vector2(-normal.x, -normal.z) / normal.y;
                if (
                    gradient.x < minGradient.x - 0.001f
                    || gradient.x > maxGradient.x + 0.001f
                    || gradient.y < minGradient.y - 0.001f
                    || gradient.y > maxGradient.y + 0.001f
                ) {
                    // The first seam or diagonal within 2 mm of the witness wins; all share one
                    // replacement contact.
                    foreach (var (fa, fb, safeA, safeB) in faceSeams) {
                        var face = fb - fa;
                        float fu = Mathf.Clamp01(
                            Vector3.Dot(witness - fa, face) / face.sqrMagnitude
                        );
                        float tolerance = MatchTolerance / face.magnitude;
                        // A seam end only counts where it is safe.
                        if ((!safeA && fu <= tolerance) || (!safeB && fu >= 1f - tolerance))
                            continue;
                        // Offset from the closest point on the seam to the witness.
                        var from = witness - fa - face * fu;
                        if (from.sqrMagnitude > MatchTolerance * MatchTolerance)
                            continue;
                        resolvedPoint = seamPoint;
                        resolvedNormal = seamNormal;
                        separation = seamGap;
                        return true;
                    }
                }
            }
            // A zero face normal means no sweep face was recorded; the contact must also lie
            // beyond the margin, face up and oppose the horizontal travel.
            if (
                resolvedNormal.y <= 0f
                || gap <= contactMargin
                || normal.y <= 0f
                || normal.x * travel.x + normal.z * travel.z >= 0f
            ) {
                return false;
            }
            witness = point - gap * normal;
            // Offset of the witness from the first sweep hit.
            var entrance = witness - firstPoint;
            if (
                // The contact must lie past the first hit along the travel and on the face plane.
                entrance.x * travel.x + entrance.z * travel.z <= 0f
                || Mathf.Abs(Vector3.Dot(entrance, resolvedNormal)) > MatchTolerance
            ) {
                return false;
            }
            foreach (var (a, b) in edges) {
                // Only edges lying on the face plane.
                if (
                    Mathf.Abs(Vector3.Dot(a - firstPoint, resolvedNormal)) > MatchTolerance
                    || Mathf.Abs(Vector3.Dot(b - firstPoint, resolvedNormal)) > MatchTolerance
                ) {
                    continue;
                }
                // The first hit must lie beside the edge and within one cell behind it.
                var edge = b - a;
                // reached is the first hit's position along the edge and must fall within it.
                float reached = Vector3.Dot(firstPoint - a, edge) / edge.sqrMagnitude;
                bool alongX = edge.x != 0f;
                // cross is how far the edge lies ahead of the first hit along the travel; it must
                // be between zero and one cell.
                float cross = alongX
                    ? (a.z - firstPoint.z) * Mathf.Sign(travel.z)
                    : (a.x - firstPoint.x) * Mathf.Sign(travel.x);
                if (reached < 0f || reached > 1f || cross < 0f || cross > (alongX ? cellSize.z : cellSize.x))
                    continue;
                // The witness must lie within 2 mm of the clamped closest point on that edge.
                float u = Mathf.Clamp01(Vector3.Dot(witness - a, edge) / edge.sqrMagnitude);
                var from = a + u * edge - witness;
                if (from.sqrMagnitude <= MatchTolerance * MatchTolerance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the point lies on the capsule's surface with the given outward normal.
        /// </summary>
        private bool OnCapsule(Vector3 point, Vector3 normal) {
            // Stepping one radius along the normal from the point must land within 2 mm of the
            // axis segment.
            var lower = point + shape.Radius * normal;
            var axis = shape.B - shape.A;
            // A zero-length axis makes the capsule a sphere around shape.A.
            float u = axis.sqrMagnitude > 0f
                ? Mathf.Clamp01(Vector3.Dot(lower - shape.A, axis) / axis.sqrMagnitude)
                : 0f;
            return (shape.A + u * axis - lower).sqrMagnitude <= MatchTolerance * MatchTolerance;
        }

        /// <summary>
        /// Whether two segments are farther apart than radius along the direction between their
        /// closest points.
        /// </summary>
        private static bool SegmentsSeparated(
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, float radius
        ) {
            // s and t are the closest-point parameters on ab and cd.
            var p = b - a;
            var q = d - c;
            var ap = a - c;
            float pp = p.sqrMagnitude;
            float qq = q.sqrMagnitude;
            float pq = Vector3.Dot(p, q);
            float pap = Vector3.Dot(p, ap);
            float qap = Vector3.Dot(q, ap);
            // |p x q|^2 = |p|^2 |q|^2 - (p . q)^2; near-parallel segments start from s = 0.
            float cross = Vector3.Cross(p, q).sqrMagnitude;
            // Near-parallel segments have no single closest pair, so s starts at a's end and t is
            // solved from it.
            float s = cross > 1e-6f * pp * qq
                ? Mathf.Clamp01((pq * qap - qq * pap) / cross)
                : 0f;
            float t = qq > 0f ? Mathf.Clamp01((pq * s + qap) / qq) : 0f;
            // Recomputing s from the clamped t keeps the pair closest after clamping.
            if (pp > 0f)
                s = Mathf.Clamp01((pq * t - pap) / pp);
            // Direction from the closest point on cd to the closest point on ab; crossing segments
            // give zero, so the test below then fails for any positive radius.
            var normal = (ap + s * p - t * q).normalized;
            // Lowest extent of ab minus highest extent of cd along that direction must exceed
            // radius.
            return Vector3.Dot(ap, normal)
                + Mathf.Min(0f, Vector3.Dot(p, normal))
                - Mathf.Max(0f, Vector3.Dot(q, normal)) > radius;
        }

        /// <summary>
        /// Neighbor offsets on either side of a heightmap vertex.
        /// </summary>
        private static readonly int[] Directions = { -1, 1 };

        /// <summary>
        /// Whether the capsule, moved along the travel over midpoint ± half, stays clear of the
        /// segment from a to b, halving the interval up to refinements times.
        /// </summary>
        private bool StaysClear(
            float midpoint,
            float half,
            int refinements,
            Vector3 a,
            Vector3 b,
            float distance
        ) {
            // Capsule position at the middle of the interval, with midpoint as a fraction of the
            // travel.
            var offset = travel * midpoint;
            if (
                SegmentsSeparated(
                    shape.A + offset,
                    shape.B + offset,
                    a,
                    b,
                    shape.Radius + contactMargin + distance * half
                )
            ) {
                return true;
            }
            // When the coarse test fails, each half interval is tested at half the inflation; at
            // most 2^refinements leaf tests run, and every leaf must pass.
            if (refinements == 0)
                return false;
            half *= 0.5f;
            return StaysClear(midpoint - half, half, refinements - 1, a, b, distance)
                && StaysClear(midpoint + half, half, refinements - 1, a, b, distance);
        }
    }
}
