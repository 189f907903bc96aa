using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BrasaZo
{
    /// <summary>
    /// Constants and writers for the binary pipe protocol. Every message is a header (magic,
    /// version, type, payload length) followed by exactly the number of payload bytes the header
    /// declares.
    /// </summary>
    internal static class BrasaZoBridgeProtocol
    {
        internal const string PipeName = "BrasaZo.RawEventBridge.v1";
        internal const int Magic = 0x5844_3354;
        internal const int InstalledBridgeMagic = 0x4E54_4438;
        /// <summary>
        /// Builds a new array on every access. Callers get both pipe names in this order.
        /// </summary>
        internal static string[] PipeNames { get { return new[] { PipeName, InstalledBridgePipeName() }; } }
        internal const ushort Version = 2;
        internal const ushort MessageInstrument = 1;
        internal const ushort MessageRawEvent = 2;
        internal const int RawEventPayloadBytes = 65;
        internal static void WriteInstrument(BinaryWriter writer, string instrument, double tickSize)
        {
            // A non-positive tick size writes nothing, so no instrument message is ever sent
            // without a usable tick.
            if (writer == null || tickSize <= 0.0) return;
            // The payload is built in a separate buffer first because the header needs its byte
            // length before any payload byte goes out.
            using (var payload = new MemoryStream())
            {
                // leaveOpen is true so disposing the child writer flushes into the buffer without
                // closing it before ToArray.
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
            // The declared length must equal the bytes written below. The fixed fields take
            // RawEventPayloadBytes, and the venue block adds a 4-byte length prefix plus its UTF-8
            // bytes only when non-empty. For example, a 3-byte venue gives 65 + 4 + 3 = 72.
            // Adding, removing or retyping any field means updating RawEventPayloadBytes.
            WriteHeader(writer, MessageRawEvent, RawEventPayloadBytes + (venue.Length == 0 ? 0 : sizeof(int) + venue.Length));
            writer.Write(r.UnixMs); writer.Write(r.Sequence); writer.Write(r.Kind); writer.Write(r.Side);
            writer.Write(r.Operation); writer.Write(r.RemovalSemantics); writer.Write(r.PriceTicks); writer.Write(r.Size);
            writer.Write(r.Position); writer.Write(r.BidTicks); writer.Write(r.AskTicks); writer.Write(r.LastTicks);
            writer.Write(r.BidSize); writer.Write(r.AskSize); writer.Write(r.TradeVolume); writer.Write(r.TradeSide);
            writer.Write(r.SourceUnixMs);
            // An empty venue writes nothing at all, not a zero length, so the reader must use the
            // header length to tell whether the block is present.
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

    /// <summary>
    /// Per-session named mutex that keeps a second bridge feed from running in the same logon
    /// session.
    /// </summary>
    internal sealed class BridgeSessionLock : IDisposable
    {
        readonly System.Threading.Mutex mutex = new System.Threading.Mutex(false, "Local\\BrasaZo.IbkrBridge.FeedSession");
        bool acquired;
        internal bool TryAcquire()
        {
            // WaitOne(0) never blocks. An abandoned mutex from a crashed process is still owned by
            // this thread, so it counts as acquired.
            try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
            return acquired;
        }
        public void Dispose()
        {
            // ReleaseMutex is called only when this instance owns the mutex, since releasing an
            // unowned mutex throws.
            if (acquired) { mutex.ReleaseMutex(); acquired = false; }
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds each side from positional insert/update/delete ticks and reports per-price
    /// aggregate changes. Bid and ask rows are independent lists indexed by provider position.
    /// </summary>
    internal sealed class IbkrBookBuilder
    {
        struct BookRow { internal int PriceTicks; internal int Size; internal int Position; internal string Venue; }
        readonly List<BookRow> bids = new List<BookRow>(64);
        readonly List<BookRow> asks = new List<BookRow>(64);
        readonly int[] maxObservedPosition = new[] { -1, -1 };
        readonly Dictionary<int, int> before = new Dictionary<int, int>(128);
        readonly Dictionary<int, int> after = new Dictionary<int, int>(128);
        readonly List<IbkrBookChange> changes = new List<IbkrBookChange>(64);
        readonly Dictionary<int, string> beforeVenues = new Dictionary<int, string>();
        internal void Clear() { bids.Clear(); asks.Clear(); maxObservedPosition[0] = -1; maxObservedPosition[1] = -1; before.Clear(); after.Clear(); changes.Clear(); }
        /// <summary>
        /// Full current book as additions, bids first. The before map is reused as scratch. The
        /// result is a copy, unlike Apply's result.
        /// </summary>
        internal IbkrBookChange[] Snapshot()
        {
            changes.Clear();
            Aggregate(bids, before);
            foreach (var level in before)
                if (level.Key > 0 && level.Value > 0) changes.Add(new IbkrBookChange { IsBid = true, PriceTicks = level.Key, Size = level.Value, Removed = false });
            Aggregate(asks, before);
            foreach (var level in before)
                if (level.Key > 0 && level.Value > 0) changes.Add(new IbkrBookChange { IsBid = false, PriceTicks = level.Key, Size = level.Value, Removed = false });
            for (int i = 0; i < changes.Count; i++) { IbkrBookChange c = changes[i]; c.VenueDepth = EncodeVenues(c.IsBid ? bids : asks, c.PriceTicks); changes[i] = c; }
            return changes.ToArray();
        }
        /// <summary>
        /// Operation 0 inserts, 1 updates and 2 deletes. Out-of-range input returns an empty list.
        /// The returned list is the builder's own buffer, and the next Apply, Snapshot or Clear
        /// empties it, so callers must consume it first.
        /// </summary>
        internal IList<IbkrBookChange> Apply(bool isBid, int position, int operation, int priceTicks, int size, string venue = null)
        {
            changes.Clear();
            if (position < 0 || operation < 0 || operation > 2) return changes;
            int side = isBid ? 0 : 1;
            List<BookRow> rows = isBid ? bids : asks;
            // The best price is taken before the row changes, because a delete can remove the best
            // level that ClassifyRemoval compares against.
            int bestBefore = operation == 2 ? BestPrice(rows, isBid) : 0;
            // The old maximum is kept for classification, because the line below may raise it for
            // this same tick.
            int maxBefore = maxObservedPosition[side];
            // Only inserts and updates that carry a real price and size extend the highest
            // position seen. Deletes never do.
            if (operation != 2 && priceTicks > 0 && size > 0 && position > maxObservedPosition[side]) maxObservedPosition[side] = position;
            Aggregate(rows, before);
            beforeVenues.Clear();
            // Venue breakdowns are captured before the change, so a level whose total size is
            // unchanged but whose venue mix moved is still reported.
            foreach (int price in before.Keys) beforeVenues[price] = EncodeVenues(rows, price);
            ApplyPositionalRow(rows, position, operation, priceTicks, size);
            if (operation != 2 && size > 0 && priceTicks > 0 && position < rows.Count)
            {
                // The venue is attached after the positional step because ApplyInsert and
                // ApplyUpdate build rows without one. The position check skips ticks those methods
                // ignored.
                BookRow r = rows[position]; r.Venue = venue; rows[position] = r;
            }
            Aggregate(rows, after);
            changes.Clear();
            foreach (var level in before)
            {
                int replacement; if (!after.TryGetValue(level.Key, out replacement) || replacement <= 0)
                {
                    // A level that disappears on a delete is classified by position and best
                    // price. On an insert or update, a positive size means the level was pushed
                    // out by another row, and a zero size means it was explicitly emptied.
                    DepthRemovalSemantics removalSemantics = operation == 2
                        ? ClassifyRemoval(isBid, priceTicks, position, bestBefore, maxBefore)
                        : (size > 0 ? DepthRemovalSemantics.UnknownOutOfRange : DepthRemovalSemantics.ExplicitZero);
                    changes.Add(new IbkrBookChange { IsBid = isBid, PriceTicks = level.Key, Size = 0, Position = position, Removed = true, RemovalSemantics = removalSemantics });
                }
                else if (replacement != level.Value || beforeVenues[level.Key] != EncodeVenues(rows, level.Key))
                    changes.Add(new IbkrBookChange { IsBid = isBid, PriceTicks = level.Key, Size = replacement, Position = position, Removed = false });
            }
            foreach (var level in after)
                if (level.Value > 0 && !before.ContainsKey(level.Key))
                    changes.Add(new IbkrBookChange { IsBid = isBid, PriceTicks = level.Key, Size = level.Value, Position = position, Removed = false });
            // Removed levels carry an empty venue string. Surviving levels carry the current
            // breakdown.
            for (int i = 0; i < changes.Count; i++) { IbkrBookChange c = changes[i]; c.VenueDepth = c.Removed ? string.Empty : EncodeVenues(rows, c.PriceTicks); changes[i] = c; }
            return changes;
        }

        /// <summary>
        /// Encodes one price's venues as "venue,size,0" entries, ordinal-sorted and joined by ';'.
        /// For example, ARCA 100 + ARCA 50 + blank 20 gives "ARCA,150,0;UNSPECIFIED,20,0". Names
        /// are URI-escaped so ',' and ';' inside a venue cannot break the format.
        /// </summary>
        private static string EncodeVenues(List<BookRow> rows, int price)
        {
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (BookRow r in rows)
            {
                if (r.PriceTicks != price || r.Size <= 0) continue;
                string venue = string.IsNullOrWhiteSpace(r.Venue) ? "UNSPECIFIED" : r.Venue.Trim();
                int previous;
                totals.TryGetValue(venue, out previous);
                totals[venue] = AddSizeSaturated(previous, r.Size);
            }
            return string.Join(";", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(totals, p => p.Key, StringComparer.Ordinal),
                p => Uri.EscapeDataString(p.Key) + "," + p.Value.ToString(CultureInfo.InvariantCulture) + ",0"));
        }

        /// <summary>
        /// Returns 0 when the side has no valid row. Zero means "no best price" to callers.
        /// </summary>
        private static int BestPrice(List<BookRow> side, bool isBid)
        {
            int best = 0;
            for (int i = 0; i < side.Count; i++)
            {
                BookRow r = side[i];
                if (r.PriceTicks <= 0 || r.Size <= 0) continue;
                if (best == 0 || (isBid ? r.PriceTicks > best : r.PriceTicks < best)) best = r.PriceTicks;
            }
            return best;
        }

        /// <summary>
        /// A delete counts as an explicit zero only when it falls inside the known board, away from
        /// its tail, at or behind the best price. For example, with maxPosition 10, position 8 is
        /// explicit while positions 9 and 10 are unknown.
        /// </summary>
        private static DepthRemovalSemantics ClassifyRemoval(bool isBid, int priceTicks, int position,
            int bestPrice, int maxPosition)
        {
            if (priceTicks <= 0 || bestPrice <= 0) return DepthRemovalSemantics.UnknownOutOfRange;
            if (isBid && priceTicks > bestPrice) return DepthRemovalSemantics.UnknownOutOfRange;
            if (!isBid && priceTicks < bestPrice) return DepthRemovalSemantics.UnknownOutOfRange;
            // IBKR positions are indexed from the latest sparse subscription refresh, not
            // from the feed startup row. MaxRows therefore limits BrasaZo retention, not
            // IBKR's independent exchange/Smart-Depth bookkeeping. A one-row tail is also
            // too small to distinguish retention compaction from an external level that
            // scrolled below the board. Never map either case to a local exhaustion.
            if (maxPosition <= 2 || position < 0 || position >= maxPosition - 1)
                return DepthRemovalSemantics.UnknownOutOfRange;
            return DepthRemovalSemantics.ExplicitZero;
        }

        /// <summary>
        /// Clamps at int.MaxValue instead of wrapping. For example, (int.MaxValue - 5) + 10 gives
        /// int.MaxValue. Callers only pass positive sizes.
        /// </summary>
        private static int AddSizeSaturated(int total, int size)
        {
            if (total > int.MaxValue - size) return int.MaxValue;
            return total + size;
        }

        /// <summary>
        /// Sum of positive-size rows at one price, saturating at int.MaxValue. Returns 0 when the
        /// price is absent.
        /// </summary>
        internal int AggregateSizeAtPrice(bool isBid, int priceTicks)
        {
            var rows = isBid ? bids : asks;
            int total = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                BookRow row = rows[i];
                if (row.PriceTicks != priceTicks || row.Size <= 0) continue;
                if (total > int.MaxValue - row.Size) return int.MaxValue;
                total += row.Size;
            }
            return total;
        }

        /// <summary>
        /// Applies one positional L2 tick. Bid and ask maintain independent dense
        /// provider-position coordinates starting at zero.
        /// </summary>
        static void ApplyPositionalRow(List<BookRow> side, int position, int operation, int priceTicks, int size)
        {
            if (position < 0 || operation < 0 || operation > 2) return;
            if (operation == 0) ApplyInsert(side, position, priceTicks, size);
            else if (operation == 1) ApplyUpdate(side, position, priceTicks, size);
            else ApplyDelete(side, position);
        }

        /// <summary>
        /// Position equal to the row count appends. A larger position leaves a gap and is dropped,
        /// as are non-positive price or size.
        /// </summary>
        static void ApplyInsert(List<BookRow> side, int position, int priceTicks, int size)
        {
            if (priceTicks <= 0 || size <= 0) return;
            var row = new BookRow { PriceTicks = priceTicks, Size = size, Position = position };
            if (position > side.Count) return;
            side.Insert(position, row);
        }

        static void ApplyUpdate(List<BookRow> side, int position, int priceTicks, int size)
        {
            if (position < 0 || position >= side.Count) return;
            // An update with zero or negative size acts as a delete, so the rows below shift up
            // one position.
            if (size <= 0) { ApplyDelete(side, position); return; }
            if (priceTicks <= 0) return;
            // The replacement row has no venue, and Apply sets it afterwards.
            side[position] = new BookRow { PriceTicks = priceTicks, Size = size, Position = position };
        }

        static void ApplyDelete(List<BookRow> side, int position)
        {
            if (position >= 0 && position < side.Count) side.RemoveAt(position);
        }

        /// <summary>
        /// Rows with non-positive price or size are skipped, so aggregates only ever hold positive
        /// sizes.
        /// </summary>
        static void Aggregate(List<BookRow> side, Dictionary<int, int> output)
        {
            output.Clear();
            for (int i = 0; i < side.Count; i++)
            {
                BookRow r = side[i];
                if (r.PriceTicks <= 0 || r.Size <= 0) continue;
                int previous; output.TryGetValue(r.PriceTicks, out previous);
                output[r.PriceTicks] = AddSizeSaturated(previous, r.Size);
            }
        }
    }

    internal sealed class IbkrBridgeOptions
    {
        internal string Host = "127.0.0.1";
        internal int Port = 7497;
        internal int ClientId = 73;
        internal string Symbol;
        internal string SecType = "STK";
        internal string Exchange = "SMART";
        internal string Currency = "USD";
        internal string PrimaryExchange;
        internal string Expiry;
        internal string LocalSymbol;
        internal string TradingClass;
        internal double PriceMultiplier = 1.0;
        internal double TickSize;
        internal bool TickSizeExplicit;
        internal int DepthRows = 60;
        internal bool RequestL1 = true;
        internal bool RequestDepth = true;
        internal bool RequestTrades = true;
        internal bool RequestBidAskTickByTick = true;
        internal bool RequestContractDetails = true;
        internal int MarketDataType = 1;
        internal string TradeTickType = "Last";
        internal string IbApiPath;
        internal bool Simulate;
        internal bool Help;

        /// <summary>
        /// Precedence: local symbol, then "symbol expiry" for futures, then symbol, then a fixed
        /// fallback name.
        /// </summary>
        internal string InstrumentName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LocalSymbol)) return LocalSymbol;
                if (string.Equals(SecType, "FUT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Expiry)) return Symbol + " " + Expiry;
                if (!string.IsNullOrWhiteSpace(Symbol)) return Symbol;
                return "IBKR";
            }
        }

        /// <summary>
        /// Accepts "--name value" or "--name=value". Help returns at once, before any later
        /// argument or validation runs. All cross-field checks run after the loop, so argument
        /// order does not matter.
        /// </summary>
        internal static bool TryParse(string[] args, out IbkrBridgeOptions options, out string error)
        {
            options = new IbkrBridgeOptions();
            error = null;
            for (int i = 0; i < (args == null ? 0 : args.Length); i++)
            {
                string raw = args[i] ?? string.Empty;
                if (raw == "--help" || raw == "-h" || raw == "/?")
                {
                    options.Help = true;
                    return true;
                }
                if (raw == "--simulate")
                {
                    options.Simulate = true;
                    continue;
                }

                string value;
                // This consumes the next argument as the value when there is no '=', so a
                // value-taking flag must not be last.
                if (!TryReadValue(args, ref i, raw, out value, out error)) return false;
                switch (Normalize(raw))
                {
                    case "host": options.Host = value; break;
                    case "port":
                        if (!int.TryParse(value, out options.Port)) return Fail("Invalid --port.", out error);
                        break;
                    case "clientid":
                        if (!int.TryParse(value, out options.ClientId)) return Fail("Invalid --client-id.", out error);
                        break;
                    case "symbol": options.Symbol = value; break;
                    case "sectype": options.SecType = value; break;
                    case "exchange": options.Exchange = value; break;
                    case "currency": options.Currency = value; break;
                    case "primaryexchange": options.PrimaryExchange = value; break;
                    case "expiry": options.Expiry = value; break;
                    case "localsymbol": options.LocalSymbol = value; break;
                    case "tradingclass": options.TradingClass = value; break;
                    case "pricemultiplier":
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out options.PriceMultiplier) ||
                            double.IsNaN(options.PriceMultiplier) || double.IsInfinity(options.PriceMultiplier) || options.PriceMultiplier <= 0.0)
                            return Fail("Invalid --price-multiplier.", out error);
                        break;
                    case "ticksize":
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out options.TickSize) ||
                            double.IsNaN(options.TickSize) || double.IsInfinity(options.TickSize) || options.TickSize <= 0.0)
                            return Fail("Invalid --tick-size.", out error);
                        options.TickSizeExplicit = true; break;
                    case "depthrows":
                        if (!int.TryParse(value, out options.DepthRows) || options.DepthRows < 1)
                            return Fail("Invalid --depth-rows.", out error);
                        break;
                    case "smartdepth":
                        bool smartDepth;
                        if (!TryBool(value, out smartDepth)) return Fail("Invalid --smart-depth.", out error);
                        // The flag is still accepted so that "true" keeps working, but any other
                        // setting is rejected.
                        if (!smartDepth)
                            return Fail("Non-Smart depth has been removed. This bridge uses IBKR Smart Depth only.", out error);
                        break;
                    case "alldepthexchanges":
                        bool allDepthExchanges;
                        if (!TryBool(value, out allDepthExchanges)) return Fail("Invalid --all-depth-exchanges.", out error);
                        if (allDepthExchanges)
                            return Fail("Direct venue depth has been removed. This bridge uses IBKR Smart Depth only.", out error);
                        break;
                    case "maxdepthexchanges":
                        return Fail("Direct venue depth has been removed. This bridge uses IBKR Smart Depth only.", out error);
                    case "l1":
                        if (!TryBool(value, out options.RequestL1)) return Fail("Invalid --l1.", out error);
                        break;
                    case "depth":
                        if (!TryBool(value, out options.RequestDepth)) return Fail("Invalid --depth.", out error);
                        break;
                    case "trades":
                        if (!TryBool(value, out options.RequestTrades)) return Fail("Invalid --trades.", out error);
                        break;
                    case "bidask":
                        if (!TryBool(value, out options.RequestBidAskTickByTick)) return Fail("Invalid --bid-ask.", out error);
                        break;
                    case "contractdetails":
                        if (!TryBool(value, out options.RequestContractDetails)) return Fail("Invalid --contract-details.", out error);
                        break;
                    case "marketdatatype":
                        if (!int.TryParse(value, out options.MarketDataType)) return Fail("Invalid --market-data-type.", out error);
                        break;
                    case "tradeticktype": options.TradeTickType = value; break;
                    case "ibapi": options.IbApiPath = value; break;
                    default: return Fail("Unknown argument: " + raw, out error);
                }
            }

            // The simulation symbol is defaulted here so the missing-symbol check below passes in
            // simulate mode.
            if (options.Simulate && string.IsNullOrWhiteSpace(options.Symbol)) options.Symbol = "SIM";
            if (options.Simulate && !options.TickSizeExplicit)
                return Fail("--tick-size is required for simulated data.", out error);
            // A live feed needs a tick source: either an explicit size or contract details from
            // the broker.
            if (!options.Simulate && !options.TickSizeExplicit && !options.RequestContractDetails)
                return Fail("Provide --tick-size or enable --contract-details so IBKR can supply the contract minimum tick.", out error);
            if (string.IsNullOrWhiteSpace(options.Symbol) && string.IsNullOrWhiteSpace(options.LocalSymbol))
                return Fail("Missing --symbol. Use --help for examples.", out error);
            if (options.Port < 1 || options.Port > 65535) return Fail("--port must be between 1 and 65535.", out error);
            if (options.ClientId < 0) return Fail("--client-id must be nonnegative.", out error);
            if (string.IsNullOrWhiteSpace(options.Host)) return Fail("--host cannot be empty.", out error);
            if (options.MarketDataType < 1 || options.MarketDataType > 4) return Fail("--market-data-type must be between 1 and 4.", out error);
            if (options.TradeTickType != "Last" && options.TradeTickType != "AllLast")
                return Fail("--trade-tick-type must be Last or AllLast.", out error);
            if (!options.Simulate && !options.RequestDepth && !options.RequestTrades && !options.RequestL1 && !options.RequestBidAskTickByTick)
                return Fail("Enable at least one feed.", out error);
            // These run after validation, so a blank value given on the command line falls back to
            // the default here, and a non-blank value is trimmed.
            options.SecType = Default(options.SecType, "STK");
            options.Exchange = Default(options.Exchange, "SMART");
            options.Currency = Default(options.Currency, "USD");
            if (string.IsNullOrWhiteSpace(options.IbApiPath)) options.IbApiPath = FindDefaultIbApiPath();
            return true;
        }

        /// <summary>
        /// Strips any "=value", leading dashes, inner dashes and underscores, then lowercases. So
        /// "--client-id", "--clientid" and "client_id" all match "clientid".
        /// </summary>
        static string Normalize(string arg)
        {
            if (arg == null) return string.Empty;
            int eq = arg.IndexOf('=');
            if (eq >= 0) arg = arg.Substring(0, eq);
            while (arg.StartsWith("-", StringComparison.Ordinal)) arg = arg.Substring(1);
            return arg.Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        static bool TryReadValue(string[] args, ref int index, string arg, out string value, out string error)
        {
            value = null; error = null;
            int eq = arg.IndexOf('=');
            if (eq >= 0) { value = arg.Substring(eq + 1); return true; }
            if (index + 1 >= args.Length) return Fail("Missing value for " + arg + ".", out error);
            value = args[++index];
            return true;
        }

        /// <summary>
        /// Accepts the .NET bool strings plus 1/yes/on and 0/no/off. Anything else fails rather
        /// than defaulting.
        /// </summary>
        static bool TryBool(string value, out bool result)
        {
            if (bool.TryParse(value, out result)) return true;
            if (string.Equals(value, "1", StringComparison.Ordinal) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)) { result = true; return true; }
            if (string.Equals(value, "0", StringComparison.Ordinal) || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) { result = false; return true; }
            return false;
        }
        static bool Fail(string message, out string error) { error = message; return false; }
        static string Default(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim(); }

        /// <summary>
        /// The environment variable wins when it names an existing file. Otherwise the first
        /// existing candidate in order is used, and null means none was found.
        /// </summary>
        static string FindDefaultIbApiPath()
        {
            string env = Environment.GetEnvironmentVariable("IBAPI_DLL");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            string baseDir = AppContext.BaseDirectory;
            string[] candidates = new[]
            {
                Path.Combine(baseDir, "CSharpAPI.dll"),
                Path.Combine(baseDir, "IBApi.dll"),
                Path.Combine(baseDir, "IBApi", "CSharpAPI.dll"),
                Path.Combine(baseDir, "IBApi", "IBApi.dll"),
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net8.0\CSharpAPI.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net8.0\IBApi.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net6.0\CSharpAPI.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net6.0\IBApi.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\netcoreapp3.1\IBApi.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\CSharpAPI.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\IBApi.dll"
            };
            for (int i = 0; i < candidates.Length; i++) if (File.Exists(candidates[i])) return candidates[i];
            return null;
        }

        internal static string Usage()
        {
            return
@"BrasaZo.IbkrBridge

Publishes IBKR TWS / IB Gateway data into the existing BrasaZo raw-event named pipe.

Examples:
  BrasaZo.IbkrBridge.exe --symbol AAPL --sec-type STK --exchange SMART --currency USD --tick-size 0.01
  BrasaZo.IbkrBridge.exe --symbol ES --sec-type FUT --exchange CME --currency USD --expiry 202609 --tick-size 0.25 --depth-rows 20
  BrasaZo.IbkrBridge.exe --simulate --symbol SIM --tick-size 0.25

Common options:
  --host 127.0.0.1           TWS / Gateway host
  --port 7497                7497 paper TWS, 7496 live TWS, 4002 paper Gateway, 4001 live Gateway
  --client-id 73             API client id
  --symbol AAPL              IBKR symbol
  --sec-type STK             STK, FUT, CASH, etc.
  --exchange SMART           SMART, CME, GLOBEX, NASDAQ, etc.
  --primary-exchange NASDAQ  Optional stock disambiguation
  --expiry 202609            Futures contract month
  --tick-size 0.01           BrasaZo tick resolution; required for simulation, otherwise read from IBKR contract details
  --price-multiplier 1       Multiplies IBKR raw prices before tick conversion; use only if IBKR reports scaled prices
  --depth-rows 20            Requested rows per side; actual coverage depends on IBKR
  --smart-depth true         Use IBKR Smart Depth (the only supported depth source)
  --ibapi C:\path\CSharpAPI.dll  Optional explicit official IBKR C# API DLL path

TWS must have API socket clients enabled. This adapter is feed-only; it does not place orders.";
        }
    }
}
