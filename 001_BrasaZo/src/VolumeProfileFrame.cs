namespace BrasaZo
{
    /// <summary>
    /// A volume profile one frame draws.
    /// </summary>
    internal sealed class VolumeProfileFrame
    {
    }
}
