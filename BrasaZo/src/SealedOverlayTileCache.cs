using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrasaZo
{
    /// <summary>
    /// Keeps the levels loaded from sealed tiles, one per instrument, segment and level. A level
    /// that could not be loaded is remembered as missing, so a bad file is not read again and
    /// again.
    /// </summary>
    internal abstract class SealedOverlayTileCache<TLevel> where TLevel : class
    {
        private readonly object sync = new object();
        private readonly Dictionary<(string, long, int), TLevel> levels = new Dictionary<(string, long, int), TLevel>();
        private readonly HashSet<(string, long, int)> pending = new HashSet<(string, long, int)>();

        protected abstract bool PreferSynchronousLoad { get; }
        protected abstract bool TileExists(string instrumentName, long segmentStartMs);
        protected abstract TLevel LoadLevel(string instrumentName, long segmentStartMs, int levelId);
        protected abstract void OnLoadFailed(string instrumentName, long segmentStartMs, int levelId, Exception error);

        /// <summary>
        /// Returns the cached level, or loads it: at once when the cache prefers synchronous
        /// loads, otherwise in the background, returning null until it is there. Null also means
        /// no tile, or a tile without that level.
        /// </summary>
        internal TLevel TryGetLevel(string instrumentName, long segmentStartMs, int levelId)
        {
            var key = (instrumentName, segmentStartMs, levelId);
            lock (sync)
            {
                if (levels.TryGetValue(key, out TLevel cached) || pending.Contains(key)) return cached;
                if (!TileExists(instrumentName, segmentStartMs)) return null;
                pending.Add(key);
            }
            if (PreferSynchronousLoad) return Load(key);
            Task.Run(() => Load(key));
            return null;
        }

        private TLevel Load((string Instrument, long SegmentStartMs, int LevelId) key)
        {
            TLevel level = null;
            try
            {
                level = LoadLevel(key.Instrument, key.SegmentStartMs, key.LevelId);
            }
            catch (Exception ex)
            {
                OnLoadFailed(key.Instrument, key.SegmentStartMs, key.LevelId, ex);
            }
            lock (sync)
            {
                pending.Remove(key);
                levels[key] = level;
            }
            return level;
        }
    }
}
