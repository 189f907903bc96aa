/*
 * Holds raw event records in memory and moves them to and from a binary stream. The buffer grows
 * in fixed arrays of 8192 records, so adding never copies earlier records, and each index splits
 * into a block number and an offset. The codec writes every field in one fixed order and reads
 * them back in that order, with the book-depth fields read only from version 2.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrasaZo
{
    internal sealed class RawEventRecordBuffer
    {
        internal const int BlockSizeValue = 8192;
        private readonly List<RawEventRecord[]> blocks = new List<RawEventRecord[]>(16);

        private int count;

        internal RawEventRecordBuffer() { AddBlock(); }

        internal int Count => count;

        internal RawEventRecord this[int index]
        {
            get
            {
                if (index < 0 || index >= count) throw new ArgumentOutOfRangeException("index");
                // Index 10000 maps to block 1 and offset 10000 - 8192 = 1808.
                var b = index / BlockSizeValue;
                var o = index - b * BlockSizeValue;
                return blocks[b][o];
            }
        }

        internal void Add(RawEventRecord record)
        {
            var b = count / BlockSizeValue; var o = count - b * BlockSizeValue;
            // Count is the next free slot. At count 8192 with one block, b is 1, so a second block
            // is added before the write.
            if (b >= blocks.Count) AddBlock();
            blocks[b][o] = record; count++;
        }

        internal void Clear()
        {
            // The old arrays are dropped rather than zeroed, and one empty block is made again, as
            // in the constructor.
            blocks.Clear(); count = 0; AddBlock();
        }

        private void AddBlock() { blocks.Add(new RawEventRecord[BlockSizeValue]); }
    }

    internal static class RawEventRecordCodec
    {
        internal static void Write(BinaryWriter w, RawEventRecord r)
        {
            // The order of these writes is the record layout, and Read must take the fields in
            // exactly this order. The eight depth fields are always written, which matches the
            // version 2 layout.
            w.Write(r.UnixMs); w.Write(r.Sequence); w.Write(r.Kind); w.Write(r.Side); w.Write(r.Operation);
            w.Write(r.RemovalSemantics); w.Write(r.PriceTicks); w.Write(r.Size); w.Write(r.Position);
            w.Write(r.BidTicks); w.Write(r.AskTicks); w.Write(r.LastTicks); w.Write(r.BidSize); w.Write(r.AskSize);
            w.Write(r.TradeVolume); w.Write(r.TradeSide); w.Write(r.BookBidDepth1); w.Write(r.BookAskDepth1);
            w.Write(r.BookBidDepth3); w.Write(r.BookAskDepth3); w.Write(r.BookBidDepth5); w.Write(r.BookAskDepth5);
            w.Write(r.BookBidDepth10); w.Write(r.BookAskDepth10);
        }

        internal static RawEventRecord Read(BinaryReader r, int version)
        {
            var rec = new RawEventRecord { UnixMs = r.ReadInt64(), Sequence = r.ReadInt64(), Kind = r.ReadByte(), Side = r.ReadByte(),
                Operation = r.ReadByte(), RemovalSemantics = r.ReadByte(), PriceTicks = r.ReadInt32(), Size = r.ReadInt32(), Position = r.ReadInt32(),
                BidTicks = r.ReadInt32(), AskTicks = r.ReadInt32(), LastTicks = r.ReadInt32(), BidSize = r.ReadInt32(), AskSize = r.ReadInt32(),
                TradeVolume = r.ReadInt32(), TradeSide = r.ReadByte() };
            // Version 1 records end after TradeSide, so their eight depth fields stay 0.
            if (version >= 2)
            {
                rec.BookBidDepth1 = r.ReadInt32(); rec.BookAskDepth1 = r.ReadInt32(); rec.BookBidDepth3 = r.ReadInt32();
                rec.BookAskDepth3 = r.ReadInt32(); rec.BookBidDepth5 = r.ReadInt32(); rec.BookAskDepth5 = r.ReadInt32();
                rec.BookBidDepth10 = r.ReadInt32(); rec.BookAskDepth10 = r.ReadInt32();
            }
            return rec;
        }
    }
}
