/*
 * The clearance test of SlideTerrainLip: whether the captured capsule, moved over the whole travel
 * of the step, stays clear of a heightmap edge or vertex by more than the contact margin. A contact
 * on such an edge is only a predicted one that this step cannot reach, so ShouldIgnore may drop it.
 */
using UnityEngine;

namespace SourceGolf
{
    internal sealed partial class SlideTerrainLip
    {
        /// <summary>
        /// Halvings of the travel interval. After six, each of at most 64 leaf tests inflates the
        /// radius by 1/128 of the travel, about 3 mm for a 0.4 m step.
        /// </summary>
        private const int Refinements = 6;

        /// <summary>
        /// Whether the segment from a to b stays farther than radius plus contact margin from the
        /// capsule axis at every point of the travel; a equal to b tests a single vertex.
        /// </summary>
        private bool ClearsEdge(Vector3 a, Vector3 b) {
            // The interval is the whole travel, fraction 0 to 1, centered at one half, and the
            // inflation for its half-width is scaled by the travel length.
            return StaysClear(0.5f, 0.5f, Refinements, a, b, travel.magnitude);
        }
    }
}
