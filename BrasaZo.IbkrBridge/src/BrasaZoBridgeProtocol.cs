/*
 * Frames messages for the raw-event named pipe: every message is a 12-byte header (int magic,
 * ushort version, ushort message type, int payload length) followed by the payload, all written by
 * BinaryWriter in little-endian order. WriteInstrument sends an instrument name and tick size.
 * WriteRawEvent sends one event record, with an optional venue block after the fixed fields.
 */
using System.IO;
using System.Text;

namespace BrasaZo
{
    internal static class BrasaZoBridgeProtocol
    {
        internal const string PipeName = "BrasaZo.RawEventBridge.v1";
        internal const int Magic = 0x5844_3354;
        internal const int InstalledBridgeMagic = 0x4E54_4438;
        /// <summary>
        /// Builds a new two-element array on each read, with PipeName first and the installed
        /// bridge's name second.
        /// </summary>
        internal static string[] PipeNames { get { return new[] { PipeName, InstalledBridgePipeName() }; } }
        internal const ushort Version = 2;
        internal const ushort MessageInstrument = 1;
        internal const ushort MessageRawEvent = 2;
        /// <summary>
        /// Length of the fixed part of a raw-event payload. A non-empty venue string adds a 4-byte
        /// length plus its UTF-8 bytes, so venue "A" declares 65 + 4 + 1 = 70.
        /// </summary>
        internal const int RawEventPayloadBytes = 65;
        internal static void WriteInstrument(BinaryWriter writer, string instrument, double tickSize)
        {
            if (writer == null || tickSize <= 0.0) return;
            // The payload is staged in memory because the header must carry its length before the
            // payload is written. The child writer leaves the stream open so ToArray still works
            // after it is disposed.
            using (var payload = new MemoryStream())
            {
                using (var child = new BinaryWriter(payload, Encoding.UTF8, true))
                { child.Write(instrument ?? string.Empty); child.Write(tickSize); }
                byte[] bytes = payload.ToArray();
                WriteHeader(writer, MessageInstrument, bytes.Length);
                writer.Write(bytes);
            }
        }
        internal static void WriteRawEvent(BinaryWriter writer, RawEventRecord r)
        {
            if (writer == null) return;
            byte[] venue = Encoding.UTF8.GetBytes(r.VenueDepth ?? string.Empty);
            WriteHeader(writer, MessageRawEvent, RawEventPayloadBytes + (venue.Length == 0 ? 0 : sizeof(int) + venue.Length));
            writer.Write(r.UnixMs); writer.Write(r.Sequence); writer.Write(r.Kind); writer.Write(r.Side);
            writer.Write(r.Operation); writer.Write(r.RemovalSemantics); writer.Write(r.PriceTicks); writer.Write(r.Size);
            writer.Write(r.Position); writer.Write(r.BidTicks); writer.Write(r.AskTicks); writer.Write(r.LastTicks);
            writer.Write(r.BidSize); writer.Write(r.AskSize); writer.Write(r.TradeVolume); writer.Write(r.TradeSide);
            writer.Write(r.SourceUnixMs);
            if (venue.Length != 0) { writer.Write(venue.Length); writer.Write(venue); }
        }
        private static string InstalledBridgePipeName()
        {
            return "NTDepthMap.RawEventBridge.v1";
        }
        private static void WriteHeader(BinaryWriter writer, ushort type, int payloadBytes)
        {
            writer.Write(Magic); writer.Write(Version); writer.Write(type); writer.Write(payloadBytes);
        }
    }
}
