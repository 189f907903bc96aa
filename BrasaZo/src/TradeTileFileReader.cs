/*
 * Reads one presentation level from a trade tile file by walking the file in order. After
 * TradeTileFileWriter accepts the magic and version, it discards the other header fields and the
 * name, then visits the levels one by one. A level with a different id is passed over by seeking
 * past its fixed-size buckets, and the matching level is decoded bucket by bucket. The read order
 * must match the writer's byte layout exactly, because the file holds no field markers.
 */
using System.IO;
using System.Text;

namespace BrasaZo
{
    /// <summary>
    /// Reads one level back from a file that TradeTileFileWriter wrote, skipping the others.
    /// </summary>
    internal sealed class TradeTileFileReader
    {
        // Seven ints, the eight book-imbalance longs, start and end time, largest volume and side,
        // largest time.
        private const int BucketBytes = 7 * sizeof(int) + 8 * sizeof(long) + 2 * sizeof(long) + 2 * sizeof(int) + sizeof(long);

        /// <summary>
        /// Returns null when the header is not a trade tile of a supported version or carries a
        /// negative count, and when no level has the id; a file cut short throws
        /// EndOfStreamException.
        /// </summary>
        internal SealedTradeTileLevel ReadSelectedLevel(string path, int levelId)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var r = new BinaryReader(fs, Encoding.UTF8))
            {
                // The || stops early, so the version is only read once the magic has matched.
                if (!TradeTileFileWriter.IsMagic(r.ReadInt32()) || !TradeTileFileWriter.SupportsVersion(r.ReadInt32())) return null;
                r.ReadInt64();
                r.ReadInt64();
                int levelCount = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt32();
                int nameLength = r.ReadInt32();
                // A name length larger than the whole file cannot be valid, so the reader gives up
                // before seeking past it.
                if (levelCount < 0 || nameLength < 0 || nameLength > fs.Length) return null;
                fs.Seek(nameLength, SeekOrigin.Current);
                for (int level = 0; level < levelCount; level++)
                {
                    var result = new SealedTradeTileLevel { LevelId = r.ReadInt32(), SliceMs = r.ReadInt32(), Width = r.ReadInt32() };
                    int count = r.ReadInt32();
                    result.MaxBucketVolume = r.ReadInt32();
                    // Count is checked only after MaxBucketVolume has been read, because all five
                    // level-header ints come before any bucket.
                    if (count < 0) return null;
                    if (result.LevelId != levelId)
                    {
                        // Each bucket takes 124 bytes, so a count of 10 skips 1240 bytes. The long
                        // cast keeps a large count from overflowing int.
                        fs.Seek((long)count * BucketBytes, SeekOrigin.Current);
                        continue;
                    }
                    result.Buckets = new TradeTileBucket[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Field order here must follow BucketBytes and the writer's layout.
                        var bucket = new TradeTileBucket
                        {
                            Column = r.ReadInt32(),
                            PriceTicks = r.ReadInt32(),
                            BuyVolume = r.ReadInt32(),
                            SellVolume = r.ReadInt32(),
                            NeutralVolume = r.ReadInt32(),
                            Count = r.ReadInt32(),
                            MaxPrint = r.ReadInt32(),
                        };
                        bucket.BookImbalance = new TradeBookImbalanceWeights
                        {
                            Bid1 = r.ReadInt64(), Ask1 = r.ReadInt64(),
                            Bid3 = r.ReadInt64(), Ask3 = r.ReadInt64(),
                            Bid5 = r.ReadInt64(), Ask5 = r.ReadInt64(),
                            Bid10 = r.ReadInt64(), Ask10 = r.ReadInt64(),
                        };
                        bucket.StartTimeMs = r.ReadInt64();
                        bucket.EndTimeMs = r.ReadInt64();
                        bucket.LargestTradeVolume = r.ReadInt32();
                        bucket.LargestTradeSide = r.ReadInt32();
                        bucket.LargestTradeTimeMs = r.ReadInt64();
                        result.Buckets[i] = bucket;
                    }
                    // Only the first level with a matching id is returned, and the levels after it
                    // are never read.
                    return result;
                }
                // A levelCount of 0 also ends up here.
                return null;
            }
        }
    }
}
