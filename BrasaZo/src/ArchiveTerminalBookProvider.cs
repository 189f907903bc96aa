namespace BrasaZo
{
    internal enum AggressorSide
    {
        Unknown = 0,
        Buy = 1,
        Sell = 2,
    }

    /// <summary>
    /// Terminal order-book state for an archive segment; HasData false means the other fields carry
    /// nothing.
    /// </summary>
    internal struct ArchiveTerminalBookSnapshot
    {
        internal bool HasData;
        internal OpenSegmentSnapshot Snapshot;
        /// <summary>
        /// Count gives how many Book entries are in use; the array may be longer.
        /// </summary>
        internal BookLevel[] Book;
        internal int Count;
        internal long SegmentStartMs;
        internal long SegmentEndMs;
        internal int Revision;
    }

    /// <summary>
    /// Lifecycle states of the bridge adapter connection.
    /// </summary>
    internal enum BridgeAdapterState
    {
        Stopped = 0,
        Connecting = 1,
        BridgeNotFound = 2,
        Connected = 3,
        Disconnected = 4,
        Error = 5
    }

    internal struct BottomPriceScaleProjection
    {
        internal ProjectedPoint AxisTop;
        internal ProjectedPoint AxisBottom;
        internal float OutwardX;
        internal float OutwardY;
    }
}
