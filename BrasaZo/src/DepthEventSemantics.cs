namespace BrasaZo;

/// <summary>
/// Reads how a depth record removes its level, as the bridge marked it.
/// </summary>
internal static class DepthEventSemantics
{
    /// <summary>
    /// A byte outside the known removal semantics reads as None, so an unknown code never removes
    /// a level on its own.
    /// </summary>
    internal static DepthRemovalSemantics ResolveRemoval(RawEventRecord record)
    {
        var semantics = (DepthRemovalSemantics)record.RemovalSemantics;
        return semantics == DepthRemovalSemantics.ExplicitZero || semantics == DepthRemovalSemantics.UnknownOutOfRange
            ? semantics
            : DepthRemovalSemantics.None;
    }
}
