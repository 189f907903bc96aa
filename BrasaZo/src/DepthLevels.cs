/*
 * Defines depth carry states, depth operations and removal semantics; the carry and removal enums
 * share the names ExplicitZero and UnknownOutOfRange at 1 and 2.
 */
namespace BrasaZo
{
    internal enum DepthCarryState : byte
    {
        Active = 0,
        ExplicitZero = 1,
        UnknownOutOfRange = 2,
    }

    internal enum DepthOperation : int
    {
        Insert = 0,
        Update = 1,
        Remove = 2,
        Reset = 3,
    }

    internal enum DepthRemovalSemantics : byte
    {
        None = 0,
        ExplicitZero = 1,
        UnknownOutOfRange = 2,
    }
}
