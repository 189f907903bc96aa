namespace BrasaZo
{
    /// <summary>
    /// The price the live view is centred on and where it came from, with the last trade beside it.
    /// </summary>
    internal struct LivePriceAuthority
    {
        internal bool IsValid;
        internal int PriceTicks;
        internal LivePriceSource Source;
        internal bool HasLastTrade;
        internal int LastTradeTicks;
    }
}
