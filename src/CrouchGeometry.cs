/*
 * Crouch helpers: half standing height, and a foot shift only in the air.
 */
namespace SourceGolf;

internal static class CrouchGeometry
{
    internal static float LowHeight(float standingHeight) =>
        standingHeight * 0.5f;

    /// <summary>
    /// Airborne, going from 2 to 1 gives a shift of 1.
    /// </summary>
    internal static float FootShift(
        float fromHeight, float toHeight, bool grounded) =>
        // Grounded players get no shift; airborne players shift by the
        // signed height step.
        grounded ? 0f : fromHeight - toHeight;
}
