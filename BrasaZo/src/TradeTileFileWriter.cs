/*
 * Serializes a sealed trade tile into one binary file in the raw archive: a header with the bucket
 * count and maximum bucket volume, then every level with its buckets. The file ends right after
 * the last level. Write streams into a sibling .tmp file, closes it, and only then puts it at the
 * real path, so a write that fails part way leaves no half-written tile there. On any exception
 * the temp file is removed and the error is rethrown. IsMagic and SupportsVersion let a reader
 * check the leading header values.
 */
using System;
using System.IO;
using System.Text;

namespace BrasaZo
{
    internal sealed class TradeTileFileWriter
    {
        private const int Magic = 0x5254544E;
        private const int Version = 3;

        internal string Write(SealedTradeTile tile)
        {
            // Returns null without touching the disk for a null tile, null levels or zero levels.
            if (tile == null || tile.Levels == null || tile.Levels.Length == 0) return null;
            string path = RawArchivePaths.TradeTilePath(tile.Instrument, tile.SegmentStartMs);
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temp = path + ".tmp";
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var w = new BinaryWriter(fs, Encoding.UTF8))
                {
                    WriteHeader(w, tile);
                    for (int i = 0; i < tile.Levels.Length; i++) WriteLevel(w, tile.Levels[i]);
                }
                // File.Move does not overwrite, so an existing tile is deleted first; the using
                // blocks above have already flushed and closed the temp file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return path;
            }
            catch
            {
                DeleteTemp(temp);
                throw;
            }
        }

        private static void DeleteTemp(string temp)
        {
            // Cleanup errors are swallowed so that the exception rethrown from Write is the
            // original one.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }

        private static void WriteHeader(BinaryWriter w, SealedTradeTile t)
        {
            // The name is stored as raw UTF-8 bytes after an explicit int length, not as a
            // BinaryWriter string, and a null instrument writes length 0 and no bytes.
            byte[] name = Encoding.UTF8.GetBytes(t.Instrument ?? "");
            w.Write(Magic);
            w.Write(Version);
            w.Write(t.SegmentStartMs);
            w.Write(t.SegmentEndMs);
            w.Write(t.LevelCount);
            w.Write(t.BucketCount);
            w.Write(t.MaxBucketVolume);
            w.Write(name.Length);
            w.Write(name);
        }

        private static void WriteLevel(BinaryWriter w, SealedTradeTileLevel level)
        {
            // Null Buckets are written as a zero count with no records. Each bucket takes 124
            // bytes: seven ints (28), eight imbalance longs (64), the two time longs (16), two
            // ints (8) and the largest trade time long (8). So 100 buckets add 12,400 bytes after
            // the level header.
            TradeTileBucket[] buckets = level.Buckets ?? new TradeTileBucket[0];
            w.Write(level.LevelId);
            w.Write(level.SliceMs);
            w.Write(level.Width);
            w.Write(buckets.Length);
            w.Write(level.MaxBucketVolume);
            for (int i = 0; i < buckets.Length; i++)
            {
                TradeTileBucket bucket = buckets[i];
                w.Write(bucket.Column);
                w.Write(bucket.PriceTicks);
                w.Write(bucket.BuyVolume);
                w.Write(bucket.SellVolume);
                w.Write(bucket.NeutralVolume);
                w.Write(bucket.Count);
                w.Write(bucket.MaxPrint);
                // The imbalance weights are written right after MaxPrint, ahead of the time
                // fields, not in the struct's declaration order, so a reader must follow this
                // sequence.
                WriteBookImbalance(w, bucket.BookImbalance);
                w.Write(bucket.StartTimeMs);
                w.Write(bucket.EndTimeMs);
                w.Write(bucket.LargestTradeVolume);
                w.Write(bucket.LargestTradeSide);
                w.Write(bucket.LargestTradeTimeMs);
            }
        }

        private static void WriteBookImbalance(BinaryWriter w, TradeBookImbalanceWeights value)
        {
            w.Write(value.Bid1); w.Write(value.Ask1);
            w.Write(value.Bid3); w.Write(value.Ask3);
            w.Write(value.Bid5); w.Write(value.Ask5);
            w.Write(value.Bid10); w.Write(value.Ask10);
        }

        internal static bool IsMagic(int value) { return value == Magic; }
        /// <summary>
        /// Accepts every version from 1 up to the current one: 1, 2 and 3 pass, while 0 and 4 fail.
        /// </summary>
        internal static bool SupportsVersion(int version) { return version >= 1 && version <= Version; }
    }
}
