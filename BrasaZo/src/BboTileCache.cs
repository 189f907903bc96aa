/*
 * Loads Bbo tile levels from the raw archive for the shared sealed tile cache, asks it to load
 * synchronously, and treats a tile as present when its file exists.
 */
using System;

namespace BrasaZo
{
    internal sealed class BboTileCache : SealedOverlayTileCache<SealedBboTileLevel>
    {
        protected override bool PreferSynchronousLoad { get { return true; } }

        protected override bool TileExists(string instrumentName, long segmentStartMs)
        {
            return System.IO.File.Exists(RawArchivePaths.BboTilePath(instrumentName, segmentStartMs));
        }

        protected override SealedBboTileLevel LoadLevel(string instrumentName, long segmentStartMs, int levelId)
        {
            string path = RawArchivePaths.BboTilePath(instrumentName, segmentStartMs);
            // The file is checked again here because it can be gone since TileExists ran.
            if (!System.IO.File.Exists(path)) return null;
            SealedBboTileLevel level = new BboTileFileReader().ReadSelectedLevel(path, levelId);
            // A level whose SliceMs differs from the slice expected for its level id is rejected,
            // so it is treated as absent rather than returned.
            if (level == null || level.SliceMs != OverlayPresentationLevels.SliceForLevel(levelId)) return null;
            return level;
        }

        protected override void OnLoadFailed(string instrumentName, long segmentStartMs, int levelId, Exception error)
        {
        }
    }
}
