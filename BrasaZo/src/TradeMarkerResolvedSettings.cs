namespace BrasaZo
{
    /// <summary>
    /// Trade-marker settings resolved for one frame. Shape is the TradeMarkerModeIndex choice: 0
    /// off, 1 cones, 2 robots, 3 rockets, 4 number badges.
    /// </summary>
    internal sealed class TradeMarkerResolvedSettings
    {
        internal int Shape;

        /// <summary>
        /// Uses the deepest book depth that holds any size. Signed imbalance is (bid - ask) / (bid
        /// + ask), from -1 (all ask) to 1 (all bid); imbalance is its size. With no depth at all,
        /// both are 0 and the book depth is not available.
        /// </summary>
        internal void ResolveBookImbalance(TradeBookImbalanceWeights weights, out float imbalance, out float signedImbalance, out bool bookDepthAvailable)
        {
            long bid = weights.Bid10, ask = weights.Ask10;
            if (bid + ask <= 0) { bid = weights.Bid5; ask = weights.Ask5; }
            if (bid + ask <= 0) { bid = weights.Bid3; ask = weights.Ask3; }
            if (bid + ask <= 0) { bid = weights.Bid1; ask = weights.Ask1; }
            bookDepthAvailable = bid + ask > 0;
            signedImbalance = bookDepthAvailable ? (float)(bid - ask) / (bid + ask) : 0f;
            imbalance = System.Math.Abs(signedImbalance);
        }
    }
}
