namespace BrasaZo;

/// <summary>
/// An archive replay and its view: the time span shown and whether it follows the replay clock.
/// Nothing opens a replay yet, so the viewer stays on the bridge.
/// </summary>
internal sealed class ReplaySession
{
    internal long SpanMs = 60_000;
    internal bool FollowLatest = true;
    internal bool IsOpen;
}
