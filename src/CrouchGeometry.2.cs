/*
 * Halves standing height for crouching; foot offset applies only when airborne.
 */
namespace SourceGolf;

static class CrouchGeometry
{
    internal static float LowHeight(float standingHeight) => standingHeight * 0.5f;

    internal static float FootShift(float fromHeight, float toHeight, bool grounded) =>
        grounded ? 0 : fromHeight - toHeight;
}
