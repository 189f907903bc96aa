/*
 * Loads trade tile levels from the raw archive for the shared sealed tile cache, asks it to load
 * synchronously, and treats a tile as present when its file exists.
 */
using System;
using System.IO;

namespace BrasaZo
{
    internal sealed class TradeTileCache : SealedOverlayTileCache<SealedTradeTileLevel>
    {
        protected override bool PreferSynchronousLoad { get { return true; } }

        protected override bool TileExists(string instrumentName, long segmentStartMs)
        {
            return System.IO.File.Exists(RawArchivePaths.TradeTilePath(instrumentName, segmentStartMs));
        }

        protected override SealedTradeTileLevel LoadLevel(string instrumentName, long segmentStartMs, int levelId)
        {
            string path = RawArchivePaths.TradeTilePath(instrumentName, segmentStartMs);
            // The file is checked again here because it can be gone since TileExists ran.
            if (!System.IO.File.Exists(path)) return null;
            SealedTradeTileLevel level = new TradeTileFileReader().ReadSelectedLevel(path, levelId);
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
