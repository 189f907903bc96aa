namespace BrasaZo;

/// <summary>
/// The live connection to the bridge's pipe and the view over its data: the time span shown and
/// whether it follows the latest data.
/// </summary>
internal sealed class BridgeConnectionWorker
{
    internal long SpanMs = 60_000;
    internal bool FollowLatest = true;

    /// <summary>
    /// Counts the settings changes that make a built frame stale; the next frame is built afresh.
    /// </summary>
    internal int FrameCacheVersion { get; private set; }

    internal void InvalidateFrameCache() => FrameCacheVersion++;
}
