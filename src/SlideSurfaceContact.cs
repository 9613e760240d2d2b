/*
 * Removes friction between the player's collider and walkable nearby floors during a slide, and
 * lets a terrain lip ignore or reshape contacts with the supporting collider. Begin runs an
 * overlap query over the capsule's sweep, builds an immutable snapshot of the player, support and
 * nearby collider IDs, and publishes it. Harmony postfixes on the physics manager's
 * contact-modification hooks read that snapshot for every contact pair until Clear removes it.
 */
using Unity.Collections;
using HarmonyLib;
using UnityEngine;

namespace SourceGolf;
[HarmonyPatch]
internal static class SlideSurfaceContact {
    /// <summary>
    /// Shared query buffers, grown in place and reused by every Begin call.
    /// </summary>
    private static Collider[] hits = new Collider[16];
    private static int[] ids = new int[16];
    private sealed class Floors {
        internal readonly int Player, Support;
        internal readonly int[] Nearby;
        internal readonly float MinY;
        internal readonly SlideTerrainLip Lip;
        /// <summary>
        /// Copies the first count entries of the shared ids buffer, so Begin must fill ids before
        /// constructing.
        /// </summary>
        internal Floors(int player, int support, float minY, int count) {
            Player = player; Support = support; MinY = minY;
            Nearby = new int[count];
            System.Array.Copy(ids, Nearby, count);
        }
        /// <summary>
        /// Shares the given snapshot's Nearby array and only adds the lip.
        /// </summary>
        internal Floors(Floors floors, SlideTerrainLip lip) {
            Player = floors.Player; Support = floors.Support;
            MinY = floors.MinY; Nearby = floors.Nearby; Lip = lip;
        }
    }
    // A publication stores one immutable frame in a single reference write.
    private static Floors previous;
    private static volatile Floors active;

    internal static void Begin(PlayerMovement p, BodyCapsule capsule,
            Vector3 travel, bool continuing) {
        SlideGrassContact.Begin(p);
        // The box covers both capsule end points before and after the travel.
        var bounds = new Bounds(capsule.A, Vector3.zero);
        bounds.Encapsulate(capsule.B); bounds.Encapsulate(capsule.A + travel);
        bounds.Encapsulate(capsule.B + travel);
        // Radii plus both contact skins: tangential replicas with ordinary
        // persistent contacts must match before we skip this O(N) overlap.
        bounds.Expand(2f * (capsule.Radius + p.UprightCollider.contactOffset +
            Physics.defaultContactOffset));
        int count;
        // OverlapBoxNonAlloc cannot detect truncation. When its result
        // fills the buffer, grow and retry until the complete set is proven.
        while ((count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, hits,
                Quaternion.identity, GameManager.LayerSettings.PlayerGroundableMask,
                QueryTriggerInteraction.Ignore)) == hits.Length) {
            // Doubling gives 16, 32, 64 and so on; ids grows to match so every hit has a slot.
            System.Array.Resize(ref hits, hits.Length * 2);
            System.Array.Resize(ref ids, hits.Length);
        }
        int player = p.UprightCollider.GetInstanceID();
        int support = p.GroundData.collider.GetInstanceID();
        // A contact whose normal has a y component at least this large counts as walkable.
        float minY = Mathf.Cos(GameManager.PlayerMovementSettings
            .UngroundableGroundPitchThreshold * Mathf.Deg2Rad);
        bool same = previous != null && previous.Player == player &&
            previous.Support == support && previous.MinY == minY &&
            previous.Nearby.Length == count;
        for (int i = 0; i < count; i++) {
            ids[i] = hits[i].GetInstanceID();
            same = same && previous.Nearby[i] == ids[i];
            hits[i] = null; // don't keep colliders alive past this tick
        }
        if (!same) previous = new Floors(player, support, minY, count);
        // Only a continuing slide captures a lip.
        var lip = continuing ? SlideTerrainLip.Capture(p, capsule, travel, bounds)
            : null;
        Floors next = lip == null ? previous : new Floors(previous, lip);
        // One write to the volatile field publishes the whole frame.
        active = next;
    }
    /// <summary>
    /// With null published, Apply leaves every contact untouched; the grass contacts end too.
    /// </summary>
    internal static void Clear() { active = null; SlideGrassContact.Clear(); }

    [HarmonyPostfix, HarmonyPatch(typeof(PhysicsManager), "ModifyRegularContacts")]
    private static void Regular(NativeArray<ModifiableContactPair> contactPairs) =>
        Apply(contactPairs, false);
    [HarmonyPostfix, HarmonyPatch(typeof(PhysicsManager), "ModifyCcdContacts")]
    private static void Continuous(NativeArray<ModifiableContactPair> contactPairs) =>
        Apply(contactPairs, true);

    private static void Apply(NativeArray<ModifiableContactPair> pairs, bool ccd) {
        // Read once so the whole batch uses one snapshot even if Begin or Clear publishes
        // meanwhile.
        Floors f = active;
        if (f == null) return;
        for (int i = 0; i < pairs.Length; i++) {
            ModifiableContactPair pair = pairs[i];
            bool player = pair.colliderInstanceID == f.Player;
            if (!player && pair.otherColliderInstanceID != f.Player) continue;
            int other = player ? pair.otherColliderInstanceID : pair.colliderInstanceID;
            // Only pairs between the player and its support or an overlapped collider are changed.
            if (other != f.Support && System.Array.IndexOf(f.Nearby, other) < 0) continue;
            // Unity gives opposite normal conventions to discrete and CCD hooks.
            float orient = player != ccd ? 1f : -1f;
            // Lip handling applies only to discrete contacts with the support collider.
            SlideTerrainLip lip = !ccd && other == f.Support ? f.Lip : null;
            bool supported = lip != null && lip.Supported(pair, orient);
            bool witness = supported && lip.HasSupportWitness(pair, orient);
            for (int j = 0; j < pair.contactCount; j++) {
                Vector3 normal = pair.GetNormal(j) * orient;
                if (lip != null && lip.ShouldIgnore(pair.GetPoint(j), normal,
                        pair.GetSeparation(j), supported, witness)) { pair.IgnoreContact(j); continue; }
                if (lip != null && lip.TryResolveFace(pair.GetPoint(j), normal,
                        pair.GetSeparation(j), out Vector3 lifted,
                        out Vector3 faceNormal, out float lifting)) {
                    pair.SetNormal(j, faceNormal * orient);
                    pair.SetPoint(j, lifted);
                    pair.SetSeparation(j, lifting);
                    normal = faceNormal;
                }
                // The negated test also zeroes friction for a NaN y. If MinY is 0.5, a normal with
                // y 0.7 loses friction while a wall at y 0.2 keeps it; a face normal resolved by
                // the lip is tested instead.
                if (!(normal.y < f.MinY)) {
                    pair.SetStaticFriction(j, 0f);
                    pair.SetDynamicFriction(j, 0f);
                }
            }
        }
    }
}
