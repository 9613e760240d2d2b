/*
 * Zeroes friction on walkable grass, terrain and rock contacts that involve the sliding player's
 * collider. Begin caches the walkability threshold, the terrain-addition map and the player's
 * collider ID, and Clear resets the ID to 0, which turns the postfix into a no-op. Prefixes on the
 * regular and CCD contact passes set a per-thread flag that the postfix reads to orient each
 * contact normal.
 */
namespace SourceGolf
{
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// While the player slides, contacts between the player's upright collider and a walkable grass, terrain or rock surface
    /// get zero static and dynamic friction. Merged terrain meshes resolve their layer per contact normal.
    /// </summary>
    [HarmonyPatch]
    internal static class SlideGrassContact
    {
        // The player's collider while sliding; 0 when not sliding.
        private static volatile int slideCollider;
        private static float minNormalY;
        private static System.Collections.Generic.Dictionary<int, TerrainAddition> additions;

        // Whether the contacts being modified on this thread are CCD contacts.
        [System.ThreadStatic]
        private static bool ccd;

        internal static void Begin(PlayerMovement player)
        {
            // A normal whose y is at least the cosine of the pitch threshold counts as walkable;
            // with a 45° threshold this is about 0.707, so a 60° slope (y = 0.5) is skipped.
            minNormalY = Mathf.Cos(GameManager.PlayerMovementSettings.UngroundableGroundPitchThreshold * Mathf.Deg2Rad);
            additions = PhysicsManager.TerrainAdditionPerColliderId;
            // Written last as a volatile store, so contact threads that see the ID also see the
            // threshold and map written above.
            slideCollider = player.UprightCollider.GetInstanceID();
        }

        internal static void Clear()
        {
            slideCollider = 0;
        }

        [HarmonyPatch(typeof(PhysicsManager), "ModifyRegularContacts")]
        [HarmonyPrefix]
        private static void RegularContacts()
        {
            ccd = false;
        }

        [HarmonyPatch(typeof(PhysicsManager), "ModifyCcdContacts")]
        [HarmonyPrefix]
        private static void CcdContacts()
        {
            ccd = true;
        }

        [HarmonyPatch]
        private static class TerrainFriction
        {
            // Targets the compiler-generated local function ApplyCollisionSettings of ModifyContactsInternal.
            private static System.Reflection.MethodBase TargetMethod() => AccessTools.FirstMethod(typeof(PhysicsManager), m => m.IsStatic && m.Name.StartsWith("<ModifyContactsInternal>g__ApplyCollisionSettings|", System.StringComparison.Ordinal));

            private static void Postfix(ModifiableContactPair __0, TerrainLayerSettings __1)
            {
                // Read once, so a concurrent Clear cannot change the ID partway through the loop.
                int playerCollider = slideCollider;
                if (playerCollider == 0)
                {
                    return;
                }

                bool firstIsPlayer = __0.colliderInstanceID == playerCollider;
                if (!firstIsPlayer && __0.otherColliderInstanceID != playerCollider)
                {
                    return;
                }

                int surfaceId = firstIsPlayer ? __0.otherColliderInstanceID : __0.colliderInstanceID;
                // Only merged terrain meshes have an entry; other surfaces use the pair's layer
                // setting.
                bool addition = additions.TryGetValue(surfaceId, out TerrainAddition terrainAddition);

                // Player first on a regular pass gives 1, player first on a CCD pass gives -1, so
                // the normal is oriented the same way for every pair.
                float sign = firstIsPlayer != ccd ? 1f : -1f;
                for (int i = 0; i < __0.contactCount; i++)
                {
                    var n = __0.GetNormal(i) * sign;
                    // Steeper contacts keep their friction.
                    if (n.y < minNormalY)
                    {
                        continue;
                    }

                    var layer = addition ? terrainAddition.GetEffectiveTerrainLayer(n) : __1.Layer;
                    // Contacts on any other layer keep their friction.
                    if (layer is TerrainLayer.Grass or TerrainLayer.Terrain or TerrainLayer.Terrain1 or TerrainLayer.Rock or TerrainLayer.Rock1)
                    {
                        __0.SetStaticFriction(i, 0f);
                        __0.SetDynamicFriction(i, 0f);
                    }
                }
            }
        }
    }
}
