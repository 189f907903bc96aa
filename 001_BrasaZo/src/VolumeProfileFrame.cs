namespace BrasaZo
{
    /// <summary>
    /// One volume profile a frame draws: traded volume per price, price ascending.
    /// </summary>
    internal sealed class VolumeProfileFrame
    {
        internal VolumeAtPrice[] Entries = System.Array.Empty<VolumeAtPrice>();
    }
}
