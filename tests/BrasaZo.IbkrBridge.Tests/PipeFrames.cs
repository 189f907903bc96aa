/*
 * Reads the bridge's named-pipe frames back in tests. Connect opens a read-only pipe client and
 * wraps it in a UTF-8 BinaryReader. Read takes one frame: it asserts the magic and version, reads
 * the type and an int32 payload length, then parses the payload from its own MemoryStream reader,
 * so parsing never runs into the next frame. Instrument frames yield a string and a double, any
 * other type must be a raw event, and every read ends by asserting the payload was used up
 * exactly.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using BrasaZo;
using Xunit;

namespace BrasaZo.IbkrBridge.Tests;

/// <summary>
/// Only the fields for Type are set: Instrument and TickSize for instrument frames, Record for raw
/// events.
/// </summary>
internal sealed class PipeFrame
{
    internal ushort Type;
    internal string Instrument;
    internal double TickSize;
    internal RawEventRecord Record;
}

/// <summary>
/// Reads the bridge's frames back from a pipe client with the byte layout that
/// BrasaZoBridgeProtocol writes, checking each header and that the payload is used up.
/// </summary>
internal static class PipeFrames
{
    internal static BinaryReader Connect(string pipeName)
    {
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
        // Throws TimeoutException if no server accepts within 10 seconds; disposing the returned
        // reader also closes the pipe stream.
        client.Connect(10000);
        return new BinaryReader(client, Encoding.UTF8);
    }

    internal static PipeFrame Read(BinaryReader reader)
    {
        Assert.Equal(BrasaZoBridgeProtocol.Magic, reader.ReadInt32());
        Assert.Equal(BrasaZoBridgeProtocol.Version, reader.ReadUInt16());
        var frame = new PipeFrame { Type = reader.ReadUInt16() };
        var length = reader.ReadInt32();
        var bytes = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes when the stream ends, so this catches a frame cut short by
        // a closed pipe.
        Assert.Equal(length, bytes.Length);
        var payload = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
        if (frame.Type == BrasaZoBridgeProtocol.MessageInstrument)
        {
            frame.Instrument = payload.ReadString();
            frame.TickSize = payload.ReadDouble();
        }
        else
        {
            Assert.Equal(BrasaZoBridgeProtocol.MessageRawEvent, frame.Type);
            var r = new RawEventRecord
            {
                UnixMs = payload.ReadInt64(), Sequence = payload.ReadInt64(), Kind = payload.ReadByte(), Side = payload.ReadByte(),
                Operation = payload.ReadByte(), RemovalSemantics = payload.ReadByte(), PriceTicks = payload.ReadInt32(), Size = payload.ReadInt32(),
                Position = payload.ReadInt32(), BidTicks = payload.ReadInt32(), AskTicks = payload.ReadInt32(), LastTicks = payload.ReadInt32(),
                BidSize = payload.ReadInt32(), AskSize = payload.ReadInt32(), TradeVolume = payload.ReadInt32(), TradeSide = payload.ReadByte(),
                SourceUnixMs = payload.ReadInt64(),
            };
            // The fixed fields take 65 bytes (two int64, four bytes, nine int32, one byte, one
            // int64). Any bytes left after them are an int32 byte count followed by UTF-8 text,
            // not ReadString's 7-bit prefix, so "ARCA,5,0" makes the payload 77 bytes.
            if (payload.BaseStream.Position < length)
                r.VenueDepth = Encoding.UTF8.GetString(payload.ReadBytes(payload.ReadInt32()));
            frame.Record = r;
        }
        Assert.Equal(length, payload.BaseStream.Position);
        return frame;
    }
}
