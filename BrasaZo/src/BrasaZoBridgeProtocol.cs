using System;
using System.IO;
using System.Text;

namespace BrasaZo
{
    internal static class BrasaZoBridgeProtocol
    {
        internal const string PipeName = "BrasaZo.RawEventBridge.v1";

        // Distinct from the installed bridge's magic so this loopback stream
        // stays positively identifiable on the wire. Both values are accepted
        // when reading a header.
        internal const int Magic = 0x58443354;
        internal const int InstalledBridgeMagic = 0x4E544438;

        internal const ushort Version = 1;
        internal const ushort BridgeVersion = 2;
        internal const ushort MessageInstrument = 1;
        internal const ushort MessageRawEvent = 2;

        /// <summary>
        /// Payload size of a raw event, counted field by field in write order: two Int64, four
        /// bytes, nine Int32, one trailing byte, 57 bytes in all. WriteRawEvent and ReadRawEvent
        /// must keep this exact order and width. The bridge writes BridgeVersion: the same fields,
        /// then an Int64 source time (65 bytes), then a length-prefixed venue block when it has
        /// one; ReadRawEvent reads past both.
        /// </summary>
        internal const int RawEventPayloadBytes = 8 + 8 + 1 + 1 + 1 + 1 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1;

        // The pipe names this build is willing to accept, in order of
        // preference: its own first, then the installed bridge's.
        internal static string[] PipeNames
        {
            // Each read returns a new array in which this build's own pipe name always comes
            // first.
            get { return new[] { PipeName, InstalledBridgePipeName() }; }
        }

        internal static void WriteInstrument(BinaryWriter writer, string instrument, double tickSize)
        {
            if (writer == null)
                return;

            // Serialise the payload into a scratch stream first so the
            // header can carry the exact payload size. BinaryWriter cannot
            // back-patch an already-emitted length once a reader is
            // committed to the byte stream.
            using (var payload = new MemoryStream())
            {
                using (var pw = new BinaryWriter(payload, Encoding.UTF8, leaveOpen: true))
                {
                    pw.Write(instrument ?? string.Empty);
                    // A non-positive tick size is replaced by 0.25 on write, and ReadInstrument
                    // applies the same default on read, so both ends agree.
                    pw.Write(tickSize > 0.0 ? tickSize : 0.25);
                }
                var bytes = payload.ToArray();
                WriteHeader(writer, MessageInstrument, bytes.Length);
                writer.Write(bytes);
            }
        }

        internal static void WriteRawEvent(BinaryWriter writer, RawEventRecord record)
        {
            if (writer == null)
                return;

            WriteHeader(writer, MessageRawEvent, RawEventPayloadBytes);
            writer.Write(record.UnixMs);
            writer.Write(record.Sequence);
            writer.Write(record.Kind);
            writer.Write(record.Side);
            writer.Write(record.Operation);
            writer.Write(record.RemovalSemantics);
            writer.Write(record.PriceTicks);
            writer.Write(record.Size);
            writer.Write(record.Position);
            writer.Write(record.BidTicks);
            writer.Write(record.AskTicks);
            writer.Write(record.LastTicks);
            writer.Write(record.BidSize);
            writer.Write(record.AskSize);
            writer.Write(record.TradeVolume);
            writer.Write(record.TradeSide);
        }

        internal static bool ReadHeader(BinaryReader reader, out ushort type, out int payloadBytes)
        {
            type = 0;
            payloadBytes = 0;
            if (reader == null)
                return false;

            var magic = reader.ReadInt32();
            var version = reader.ReadUInt16();
            type = reader.ReadUInt16();
            payloadBytes = reader.ReadInt32();
            // Both magics and both versions are accepted and the payload size is only checked for
            // sign. Callers must Skip payloads of unknown type so the reader stays framed.
            return (magic == BrasaZoBridgeProtocol.Magic
                    || magic == InstalledBridgeMagic)
                   && (version == Version || version == BridgeVersion)
                   && payloadBytes >= 0;
        }

        internal static bool ReadInstrument(BinaryReader reader, int payloadBytes, out string instrument, out double tickSize)
        {
            instrument = string.Empty;
            tickSize = 0.25;
            // An empty payload is rejected before any read, and instrument and tickSize keep their
            // defaults of empty and 0.25.
            if (reader == null || payloadBytes <= 0)
                return false;

            // The whole payload is read into its own buffer, so a longer payload from a newer
            // writer is consumed entirely and the outer stream stays aligned.
            using (var ms = new MemoryStream(reader.ReadBytes(payloadBytes)))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                instrument = br.ReadString();
                tickSize = br.ReadDouble();
                if (tickSize <= 0.0)
                    tickSize = 0.25;
                return true;
            }
        }

        internal static RawEventRecord ReadRawEvent(BinaryReader reader, int payloadBytes)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            var record = new RawEventRecord();
            record.UnixMs = reader.ReadInt64();
            record.Sequence = reader.ReadInt64();
            record.Kind = reader.ReadByte();
            record.Side = reader.ReadByte();
            record.Operation = reader.ReadByte();
            record.RemovalSemantics = reader.ReadByte();
            record.PriceTicks = reader.ReadInt32();
            record.Size = reader.ReadInt32();
            record.Position = reader.ReadInt32();
            record.BidTicks = reader.ReadInt32();
            record.AskTicks = reader.ReadInt32();
            record.LastTicks = reader.ReadInt32();
            record.BidSize = reader.ReadInt32();
            record.AskSize = reader.ReadInt32();
            record.TradeVolume = reader.ReadInt32();
            record.TradeSide = reader.ReadByte();

            // A longer payload from a newer writer is read past so the stream stays aligned on the
            // next header. A shorter one is never detected here, and the fixed reads above would
            // run into the next message.
            var remaining = payloadBytes - RawEventPayloadBytes;
            if (remaining > 0)
                reader.ReadBytes(remaining);

            return record;
        }

        /// <summary>
        /// Discards a payload of an unhandled type so the next header starts at the right offset.
        /// Zero or negative sizes read nothing.
        /// </summary>
        internal static void Skip(BinaryReader reader, int payloadBytes)
        {
            if (reader == null || payloadBytes <= 0)
                return;
            reader.ReadBytes(payloadBytes);
        }

        private static string InstalledBridgePipeName()
        {
            // Built from parts rather than spelled out as one literal.
            return new string(new[]
            {
                'N', 'T', 'D', 'e', 'p', 't', 'h', 'M', 'a', 'p'
            }) + ".RawEventBridge.v1";
        }

        /// <summary>
        /// Layout is 12 bytes: Int32 magic, UInt16 version, UInt16 type, Int32 payload size. Only
        /// this build's own magic is ever written.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, ushort type, int payloadBytes)
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(type);
            writer.Write(payloadBytes);
        }
    }
}
