/*
 * Serializes a sealed Bbo tile into one binary file in the raw archive: a header, then every level
 * with its samples, then an int zero. Write streams everything into a sibling .tmp file, closes
 * it, and only then puts it at the real path, so a write that fails part way leaves no
 * half-written tile there. On any exception the temp file is removed and the error is rethrown to
 * the caller.
 */
using System;
using System.IO;
using System.Text;

namespace BrasaZo
{
    internal sealed class BboTileFileWriter
    {
        private const int Magic = 0x4242544E;
        private const int Version = 2;

        internal string Write(SealedBboTile tile)
        {
            // Returns null without touching the disk for a null tile, null levels or zero levels.
            if (tile == null || tile.Levels == null || tile.Levels.Length == 0) return null;
            string path = RawArchivePaths.BboTilePath(tile.Instrument, tile.SegmentStartMs);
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
                    // A four-byte zero after the last level ends the file.
                    w.Write(0);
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

        private static void WriteHeader(BinaryWriter w, SealedBboTile t)
        {
            // The name is stored as raw UTF-8 bytes after an explicit int length, not as a
            // BinaryWriter string: a three-letter ASCII name writes 3 and then three bytes, and a
            // null instrument writes 0 and no bytes.
            byte[] name = Encoding.UTF8.GetBytes(t.Instrument ?? "");
            w.Write(Magic);
            w.Write(Version);
            w.Write(t.SegmentStartMs);
            w.Write(t.SegmentEndMs);
            w.Write(t.LevelCount);
            w.Write(t.SampleCount);
            w.Write(name.Length);
            w.Write(name);
        }

        private static void WriteLevel(BinaryWriter w, SealedBboTileLevel level)
        {
            // Null Samples are written as a zero count with no records. Each sample takes 25
            // bytes, six four-byte ints and the Flags byte, so 1,000 samples add 25,000 bytes
            // after the level header.
            BboTileSample[] samples = level.Samples ?? new BboTileSample[0];
            w.Write(level.LevelId);
            w.Write(level.SliceMs);
            w.Write(level.Width);
            w.Write(samples.Length);
            for (int i = 0; i < samples.Length; i++)
            {
                BboTileSample sample = samples[i];
                w.Write(sample.Column);
                w.Write(sample.BidTicks);
                w.Write(sample.AskTicks);
                w.Write(sample.LastTicks);
                w.Write(sample.BidSize);
                w.Write(sample.AskSize);
                w.Write(sample.Flags);
            }
        }

        /// <summary>
        /// Compares a value with the constant that opens every header this writer produces.
        /// </summary>
        internal static bool IsMagic(int value) { return value == Magic; }
    }
}
