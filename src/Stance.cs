/*
 * Lists the three movement stances, standing, crouched and sliding, stored as a byte.
 */
namespace SourceGolf;

internal enum Stance : byte {
    Standing,
    Crouched,
    Sliding
}
