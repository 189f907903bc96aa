namespace BrasaZo
{
    /// <summary>
    /// One volume profile a frame draws: traded volume per row of TicksPerRow ticks, price
    /// ascending, with its POC and value area.
    /// </summary>
    internal sealed class VolumeProfileFrame
    {
        internal VolumeAtPrice[] Entries = System.Array.Empty<VolumeAtPrice>();
        internal int TicksPerRow = 1;
        internal int PocPriceTicks, ValueAreaLowTicks, ValueAreaHighTicks;
    }
}
