using System.IO;
using System.Text;

namespace BrasaZo
{
    /// <summary>
    /// Reads one level back from a file that BboTileFileWriter wrote, skipping the others.
    /// </summary>
    internal sealed class BboTileFileReader
    {
        private const int Version = 2;
        // Column, bid, ask, last, bid size and ask size as ints, then the flags byte.
        private const int SampleBytes = 6 * sizeof(int) + 1;

        /// <summary>
        /// Returns null when the header is not a version 2 BBO tile or carries a negative count,
        /// and when no level has the id; a file cut short throws EndOfStreamException.
        /// </summary>
        internal SealedBboTileLevel ReadSelectedLevel(string path, int levelId)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var r = new BinaryReader(fs, Encoding.UTF8))
            {
                if (!BboTileFileWriter.IsMagic(r.ReadInt32()) || r.ReadInt32() != Version) return null;
                r.ReadInt64();
                r.ReadInt64();
                int levelCount = r.ReadInt32();
                r.ReadInt32();
                int nameLength = r.ReadInt32();
                if (levelCount < 0 || nameLength < 0 || nameLength > fs.Length) return null;
                fs.Seek(nameLength, SeekOrigin.Current);
                for (int level = 0; level < levelCount; level++)
                {
                    var result = new SealedBboTileLevel { LevelId = r.ReadInt32(), SliceMs = r.ReadInt32(), Width = r.ReadInt32() };
                    int count = r.ReadInt32();
                    if (count < 0) return null;
                    if (result.LevelId != levelId)
                    {
                        fs.Seek((long)count * SampleBytes, SeekOrigin.Current);
                        continue;
                    }
                    result.Samples = new BboTileSample[count];
                    for (int i = 0; i < count; i++)
                    {
                        result.Samples[i] = new BboTileSample
                        {
                            Column = r.ReadInt32(),
                            BidTicks = r.ReadInt32(),
                            AskTicks = r.ReadInt32(),
                            LastTicks = r.ReadInt32(),
                            BidSize = r.ReadInt32(),
                            AskSize = r.ReadInt32(),
                            Flags = r.ReadByte(),
                        };
                    }
                    return result;
                }
                return null;
            }
        }
    }
}
