/*
 * Turns IBKR API callbacks, dispatched by method name through Handle, into raw event records sent
 * through the pipe publisher, and exposes wait handles that startup code uses to pace the
 * handshake. Contract details record the rule ids and minimum tick. ExpectMarketRules arms a wait,
 * and HandleMarketRule derives a common increment that rewrites the options' tick size and the
 * PriceTickConverter. Quote callbacks store the latest bid and ask and publish a BBO record only
 * when the tick-converted values change. Depth callbacks go through IbkrBookBuilder, and each
 * resulting change is published. One lock guards all shared state, and every publish happens while
 * it is held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace BrasaZo
{
    /// <summary>
    /// Owns three wait handles and a publisher subscription, both released in Dispose. A Set on a
    /// disposed handle throws, so disposal belongs after callbacks stop arriving.
    /// </summary>
    internal sealed class IbkrCallbackRouter : IDisposable
    {
        private readonly IbkrBridgeOptions options;
        /// <summary>
        /// Current depth for both sides. Apply changes it and Snapshot reads it back for reset and
        /// client-connect replays.
        /// </summary>
        private readonly IbkrBookBuilder book = new IbkrBookBuilder();
        private readonly BrasaZoPipePublisher publisher;
        private readonly PriceTickConverter ticks;
        /// <summary>
        /// Every read and write of the mutable fields below happens under this lock, and so does
        /// every PublishRaw call, so sequence numbers leave in the order they were taken.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Rule ids from the most recent contractDetails callback only; each callback clears the
        /// set first.
        /// </summary>
        private readonly HashSet<int> contractMarketRuleIds = new HashSet<int>();
        /// <summary>
        /// Ids armed by ExpectMarketRules. HandleMarketRule ignores any rule whose id is not in
        /// this set.
        /// </summary>
        private readonly HashSet<int> expectedMarketRuleIds = new HashSet<int>();
        /// <summary>
        /// Expected ids that have arrived. Being a set, a repeated callback for the same id does
        /// not bring completion closer.
        /// </summary>
        private readonly HashSet<int> receivedMarketRuleIds = new HashSet<int>();
        /// <summary>
        /// Flat list of every positive increment and positive low edge from the received rules, fed
        /// to ToCommonIncrement.
        /// </summary>
        private readonly List<decimal> marketRuleIncrements = new List<decimal>();
        private string startupFailure;
        /// <summary>
        /// Starts true and is reset to true by ExpectMarketRules. It turns false when a rule brings
        /// no positive increment or no common tick can be derived.
        /// </summary>
        private bool marketRulesValid = true;
        /// <summary>
        /// Request id that a code 317 error must carry to trigger a book reset; SetDepthRequestId
        /// sets it.
        /// </summary>
        private int depthRequestId = -1;
        private int contractDetailsCount;
        /// <summary>
        /// Bumped before each record, so the first record carries 1.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Latest stored quote. Prices stay as doubles and are converted to ticks only at publish
        /// time.
        /// </summary>
        private double bidPrice;
        private double askPrice;
        private int bidSize;
        private int askSize;
        /// <summary>
        /// Values of the last published BBO, used to drop unchanged quotes. OnPipeClientConnected
        /// sets the sizes to -1 so the next comparison cannot match.
        /// </summary>
        private int lastBidTicks;
        private int lastAskTicks;
        private int lastBidSize;
        private int lastAskSize;

        internal readonly ManualResetEventSlim NextValidIdReceived = new ManualResetEventSlim(false);
        internal readonly ManualResetEventSlim ContractDetailsFinished = new ManualResetEventSlim(false);
        internal readonly ManualResetEventSlim MarketRulesReceived = new ManualResetEventSlim(false);
        /// <summary>
        /// Holds only the first failure message; FailStartup ignores later ones.
        /// </summary>
        internal string StartupFailure { get { lock (sync) return startupFailure; } }
        internal int ContractDetailsCount { get { lock (sync) return contractDetailsCount; } }

        internal IbkrCallbackRouter(IbkrBridgeOptions options, BrasaZoPipePublisher publisher, PriceTickConverter ticks)
        {
            this.options = options;
            this.publisher = publisher;
            this.ticks = ticks;
            // The publisher may be null, and the connect subscription is made only when it is not.
            if (this.publisher != null)
            {
                this.publisher.ClientConnected += OnPipeClientConnected;
            }
        }

        /// <summary>
        /// Replays state to a newly connected pipe client: a reset that keeps the book, then every
        /// snapshot entry, then the current quote. With no positive bid, ask or earlier BBO,
        /// PublishBboTicksLocked returns early and no BBO is sent.
        /// </summary>
        private void OnPipeClientConnected()
        {
            lock (sync)
            {
                PublishDepthReset(false);
                IbkrBookChange[] current = book.Snapshot();
                for (int i = 0; i < current.Length; i++)
                {
                    PublishDepthChange(current[i]);
                }
                lastBidTicks = 0;
                lastAskTicks = 0;
                lastBidSize = -1;
                lastAskSize = -1;
                PublishBboLocked(NowMs(), 0);
            }
        }

        /// <summary>
        /// Besides storing the message, this sets NextValidIdReceived, so a thread waiting for the
        /// handshake wakes up and can read StartupFailure.
        /// </summary>
        private void FailStartup(string message)
        {
            lock (sync)
            {
                if (startupFailure == null)
                {
                    startupFailure = message;
                }
            }
            NextValidIdReceived.Set();
        }

        internal void SetDepthRequestId(int id)
        {
            lock (sync)
            {
                depthRequestId = id;
            }
        }

        /// <summary>
        /// Returns a sorted copy, so callers get a stable order regardless of set iteration.
        /// </summary>
        internal int[] GetContractMarketRuleIds()
        {
            lock (sync)
            {
                int[] result = new int[contractMarketRuleIds.Count];
                contractMarketRuleIds.CopyTo(result);
                Array.Sort(result);
                return result;
            }
        }

        /// <summary>
        /// Starts a new market-rule round by dropping the previous round's ids, increments and
        /// validity. Non-positive ids are skipped, and duplicate ids collapse in the set.
        /// </summary>
        internal void ExpectMarketRules(int[] ids)
        {
            lock (sync)
            {
                expectedMarketRuleIds.Clear();
                receivedMarketRuleIds.Clear();
                marketRuleIncrements.Clear();
                marketRulesValid = true;
                if (ids != null)
                {
                    for (int i = 0; i < ids.Length; i++)
                    {
                        if (ids[i] > 0)
                        {
                            expectedMarketRuleIds.Add(ids[i]);
                        }
                    }
                }
            }
            // The event is reset outside the lock. With nothing to wait for it is set at once, and
            // WaitForMarketRules then returns false because no increments exist.
            MarketRulesReceived.Reset();
            if (expectedMarketRuleIds.Count == 0)
            {
                MarketRulesReceived.Set();
            }
        }

        /// <summary>
        /// Returns true only when every expected rule arrived, each had an increment, and a common
        /// tick could be derived; a timeout returns false. Cancellation throws
        /// OperationCanceledException, which the gateway's Run takes as a clean stop. With no
        /// expected ids the event is already set but the increment list is empty, so this returns
        /// false.
        /// </summary>
        internal bool WaitForMarketRules(TimeSpan timeout, CancellationToken token = default(CancellationToken))
        {
            if (!MarketRulesReceived.Wait(timeout, token))
            {
                return false;
            }
            lock (sync)
            {
                return marketRulesValid && marketRuleIncrements.Count > 0;
            }
        }

        /// <summary>
        /// Matches the callback name by ordinal comparison; names not listed fall through silently.
        /// An exception from any handler is logged with the callback name and does not propagate to
        /// the caller.
        /// </summary>
        internal void Handle(MethodInfo method, object[] args)
        {
            if (method == null)
            {
                return;
            }

            string name = method.Name;
            try
            {
                if (string.Equals(name, "nextValidId", StringComparison.Ordinal))
                {
                    NextValidIdReceived.Set();
                    return;
                }
                if (string.Equals(name, "managedAccounts", StringComparison.Ordinal))
                {
                    return;
                }
                if (string.Equals(name, "connectionClosed", StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("IBKR connection closed. Restart the bridge to reconnect.");
                    // A close before nextValidId counts as a startup failure; after the handshake
                    // it is only logged.
                    if (!NextValidIdReceived.IsSet)
                    {
                        FailStartup("IBKR closed the connection before the API handshake completed.");
                    }
                    return;
                }
                if (string.Equals(name, "connectAck", StringComparison.Ordinal))
                {
                    return;
                }
                if (string.Equals(name, "error", StringComparison.Ordinal))
                {
                    HandleError(args);
                    return;
                }
                if (string.Equals(name, "marketDataType", StringComparison.Ordinal))
                {
                    return;
                }
                if (string.Equals(name, "contractDetails", StringComparison.Ordinal))
                {
                    HandleContractDetails(args);
                    return;
                }
                if (string.Equals(name, "marketRule", StringComparison.Ordinal))
                {
                    HandleMarketRule(args);
                    return;
                }
                if (string.Equals(name, "contractDetailsEnd", StringComparison.Ordinal))
                {
                    ContractDetailsFinished.Set();
                    return;
                }
                if (string.Equals(name, "tickPrice", StringComparison.Ordinal))
                {
                    HandleTickPrice(args);
                    return;
                }
                if (string.Equals(name, "tickSize", StringComparison.Ordinal))
                {
                    HandleTickSize(args);
                    return;
                }
                if (string.Equals(name, "tickByTickAllLast", StringComparison.Ordinal))
                {
                    HandleTickByTickAllLast(args);
                    return;
                }
                if (string.Equals(name, "tickByTickBidAsk", StringComparison.Ordinal))
                {
                    HandleTickByTickBidAsk(args);
                    return;
                }
                if (string.Equals(name, "updateMktDepth", StringComparison.Ordinal))
                {
                    HandleDepth(args, false);
                    return;
                }
                if (string.Equals(name, "updateMktDepthL2", StringComparison.Ordinal))
                {
                    HandleDepth(args, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("IBKR callback " + name + " failed: " + ReflectionUtil.RootMessage(ex));
            }
        }

        /// <summary>
        /// Clears the book before announcing the reset, unlike the client-connect path.
        /// </summary>
        internal void PublishDepthReset()
        {
            PublishDepthReset(true);
        }

        /// <summary>
        /// Publishes one operation-3 record for side 0 and one for side 1 with the same timestamp
        /// and consecutive sequence numbers. With clearBook it then republishes whatever Snapshot
        /// returns. Without it, OnPipeClientConnected replays the snapshot itself.
        /// </summary>
        private void PublishDepthReset(bool clearBook)
        {
            lock (sync)
            {
                if (clearBook)
                {
                    book.Clear();
                }
                long unixMs = NowMs();
                publisher.PublishRaw(new RawEventRecord
                {
                    UnixMs = unixMs,
                    Sequence = NextSequence(),
                    Kind = 1,
                    Side = 0,
                    Operation = 3,
                });
                publisher.PublishRaw(new RawEventRecord
                {
                    UnixMs = unixMs,
                    Sequence = NextSequence(),
                    Kind = 1,
                    Side = 1,
                    Operation = 3,
                });
                if (clearBook)
                {
                    IbkrBookChange[] current = book.Snapshot();
                    for (int i = 0; i < current.Length; i++)
                    {
                        PublishDepthChange(current[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The details object at args[1] is read by reflection. Every callback bumps the count and
        /// replaces the rule ids, so with several contracts only the last one's ids remain. For
        /// example, "26, 26,x,240" yields {26, 240}.
        /// </summary>
        private void HandleContractDetails(object[] args)
        {
            if (args == null || args.Length < 2)
            {
                return;
            }
            object details = args[1];
            double minTick = DoubleProperty(details, "MinTick");
            string ruleIdsText = TextProperty(details, "MarketRuleIds");
            lock (sync)
            {
                contractDetailsCount++;
                contractMarketRuleIds.Clear();
                if (!string.IsNullOrWhiteSpace(ruleIdsText))
                {
                    string[] parts = ruleIdsText.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        int value;
                        if (int.TryParse(parts[i].Trim(), out value) && value > 0)
                        {
                            contractMarketRuleIds.Add(value);
                        }
                    }
                }
            }
            // A discovered minimum tick overrides the options only when it is positive and
            // TickSizeExplicit is false; otherwise the configured size stays.
            if (minTick > 0 && !options.TickSizeExplicit)
            {
                options.TickSize = minTick;
                ticks.Update(minTick);
            }
        }

        /// <summary>
        /// Reads the arguments by count. One argument is a bare message, which fails startup if it
        /// arrives before the handshake. Five or more put the code at index 2 and the message at 3.
        /// Otherwise the code is at 1 and the message at 2 when present. For example, (7, 0L, 502,
        /// "text", "") gives id 7 and code 502.
        /// </summary>
        private void HandleError(object[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.Error.WriteLine("IBKR error callback received without details.");
                return;
            }
            if (args.Length == 1)
            {
                string oneArgMessage = "IBKR error: " + Text(args[0]);
                Console.Error.WriteLine(oneArgMessage);
                if (!NextValidIdReceived.IsSet)
                {
                    FailStartup(oneArgMessage);
                }
                return;
            }
            int id = Int(args, 0);
            int code;
            string message;
            if (args.Length >= 5)
            {
                code = Int(args, 2);
                message = Text(args[3]);
            }
            else
            {
                code = Int(args, 1);
                message = args.Length > 2 ? Text(args[2]) : string.Empty;
            }
            string log = "IBKR message id=" + id + " code=" + code + ": " + message;
            // These three codes return before anything is logged.
            switch (code)
            {
                case 2104:
                case 2106:
                case 2158:
                    return;
            }
            Console.Error.WriteLine(log);
            // Only a 317 whose id equals depthRequestId resets the book. PublishDepthReset takes
            // sync again, which the reentrant Monitor allows.
            if (code == 317)
            {
                lock (sync)
                {
                    if (id == depthRequestId)
                    {
                        PublishDepthReset(true);
                    }
                }
            }
            // These codes record a failure even after the handshake, but FailStartup keeps only
            // the first message.
            switch (code)
            {
                case 326:
                case 502:
                case 503:
                case 504:
                    FailStartup(log);
                    return;
            }
        }

        /// <summary>
        /// Collects the increments of one expected rule. A positive LowEdge is added alongside each
        /// increment, so band boundaries also enter the divisor. A rule with no positive increment
        /// marks the round invalid. Only when every expected id has arrived is the common tick
        /// computed and the event set. The event is set even when the round is invalid or the tick
        /// size is explicit, so waiters are not left blocked.
        /// </summary>
        private void HandleMarketRule(object[] args)
        {
            int ruleId = Int(args, 0);
            System.Collections.IEnumerable priceIncrements = Value(args, 1) as System.Collections.IEnumerable;
            lock (sync)
            {
                if (!expectedMarketRuleIds.Contains(ruleId))
                {
                    return;
                }
                bool foundIncrement = false;
                if (priceIncrements != null)
                {
                    foreach (object increment in priceIncrements)
                    {
                        decimal value;
                        if (!TryDecimalProperty(increment, "Increment", out value) || value <= 0m)
                        {
                            continue;
                        }
                        decimal lowEdge;
                        if (TryDecimalProperty(increment, "LowEdge", out lowEdge) && lowEdge > 0m)
                        {
                            marketRuleIncrements.Add(lowEdge);
                        }
                        marketRuleIncrements.Add(value);
                        foundIncrement = true;
                    }
                }
                if (!foundIncrement)
                {
                    marketRulesValid = false;
                }
                receivedMarketRuleIds.Add(ruleId);
                if (receivedMarketRuleIds.Count < expectedMarketRuleIds.Count)
                {
                    return;
                }
                if (marketRulesValid && !options.TickSizeExplicit)
                {
                    // Example: TickSize 0.25 with increments 0.25, low edge 10 and increment 0.1
                    // gives 0.05. Duplicate entries from repeated callbacks do not change the
                    // divisor.
                    decimal uniformTick = ToCommonIncrement(options.TickSize, marketRuleIncrements);
                    if (uniformTick <= 0m)
                    {
                        marketRulesValid = false;
                    }
                    else
                    {
                        options.TickSize = (double)uniformTick;
                        ticks.Update(options.TickSize);
                    }
                }
            }
            MarketRulesReceived.Set();
        }

        /// <summary>
        /// Returns the largest step that divides the minimum tick and every listed value. It works
        /// in integer units of 1e-10 and returns 0 on an empty list or on any value that is not a
        /// whole number of units.
        /// </summary>
        private static decimal ToCommonIncrement(double minTick, List<decimal> increments)
        {
            if (minTick <= 0 || increments == null || increments.Count == 0)
            {
                return 0m;
            }
            // Values with more than ten decimal places fail ToScaledUnits and make the whole
            // result 0.
            decimal scale = 1.0e10m;
            long gcd;
            if (!ToScaledUnits((decimal)minTick, scale, out gcd) || gcd <= 0L)
            {
                return 0m;
            }
            for (int i = 0; i < increments.Count; i++)
            {
                long value;
                if (!ToScaledUnits(increments[i], scale, out value) || value <= 0L)
                {
                    return 0m;
                }
                gcd = GreatestCommonDivisor(gcd, value);
            }
            return gcd / scale;
        }

        /// <summary>
        /// Succeeds only when value times scale is a positive whole number within long range. For
        /// example, 0.00000000005 scales to 0.5, rounds to 1 and is rejected. An OverflowException
        /// from the decimal multiply is caught and also returns false.
        /// </summary>
        private static bool ToScaledUnits(decimal value, decimal scale, out long units)
        {
            units = 0L;
            try
            {
                decimal scaled = value * scale;
                decimal rounded = decimal.Round(scaled, 0, MidpointRounding.AwayFromZero);
                if (rounded <= 0m || rounded > long.MaxValue || rounded != scaled)
                {
                    return false;
                }
                units = (long)rounded;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Euclid's algorithm. With positive inputs the result is positive. For example,
        /// gcd(2500000000, 1000000000) goes to 500000000 after two remainders.
        /// </summary>
        private static long GreatestCommonDivisor(long a, long b)
        {
            while (b != 0)
            {
                long remainder = a % b;
                a = b;
                b = remainder;
            }
            return a;
        }

        /// <summary>
        /// Looks up a public instance property by case-insensitive name and falls back to a field
        /// of that name when the property is missing or null. The invariant culture makes a string
        /// such as "0.01" parse the same under any locale.
        /// </summary>
        private static bool TryDecimalProperty(object target, string name, out decimal result)
        {
            result = 0m;
            if (target == null)
            {
                return false;
            }
            object value = null;
            PropertyInfo prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop != null)
            {
                value = prop.GetValue(target, null);
            }
            if (value == null)
            {
                FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (field != null)
                {
                    value = field.GetValue(target);
                }
            }
            if (value == null)
            {
                return false;
            }
            try
            {
                result = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same property-then-field lookup as TryDecimalProperty and returns an empty
        /// string when neither yields a value.
        /// </summary>
        private static string TextProperty(object target, string name)
        {
            if (target == null)
            {
                return string.Empty;
            }
            object value = null;
            PropertyInfo prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop != null)
            {
                value = prop.GetValue(target, null);
            }
            if (value == null)
            {
                FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (field != null)
                {
                    value = field.GetValue(target);
                }
            }
            return Text(value);
        }

        /// <summary>
        /// Ignored when tick-by-tick bid/ask is requested or L1 is off, so only one source feeds
        /// the stored quote. Kind 1 sets the bid price and kind 2 the ask price; other kinds and
        /// non-positive prices leave the stored quote untouched.
        /// </summary>
        private void HandleTickPrice(object[] args)
        {
            if (options.RequestBidAskTickByTick || !options.RequestL1)
            {
                return;
            }
            int kind = Int(args, 1);
            double price = Double(args, 2);
            if (price <= 0)
            {
                return;
            }
            lock (sync)
            {
                if (kind == 1)
                {
                    bidPrice = price;
                }
                else if (kind == 2)
                {
                    askPrice = price;
                }
                else
                {
                    return;
                }
                PublishBboLocked(NowMs());
            }
        }

        /// <summary>
        /// Kind 0 sets the bid size and kind 3 the ask size. Unlike prices, a size of zero is
        /// stored and published.
        /// </summary>
        private void HandleTickSize(object[] args)
        {
            if (options.RequestBidAskTickByTick || !options.RequestL1)
            {
                return;
            }
            int kind = Int(args, 1);
            int size = PriceTickConverter.ToSize(Value(args, 2));
            lock (sync)
            {
                if (kind == 0)
                {
                    bidSize = size;
                }
                else if (kind == 3)
                {
                    askSize = size;
                }
                else
                {
                    return;
                }
                PublishBboLocked(NowMs());
            }
        }

        /// <summary>
        /// The tick time at args[1] is treated as seconds and multiplied by 1000, so 12 becomes
        /// 12000; zero or negative gives 0. Both prices must convert to positive ticks, or the
        /// whole update is dropped and the stored quote keeps its old values.
        /// </summary>
        private void HandleTickByTickBidAsk(object[] args)
        {
            if (!options.RequestBidAskTickByTick)
            {
                return;
            }
            long tickTime = Long(args, 1);
            long sourceUnixMs = tickTime > 0 ? tickTime * 1000L : 0L;
            long receiveMs = NowMs();
            double bid = Double(args, 2);
            double ask = Double(args, 3);
            int bidSize = PriceTickConverter.ToSize(Value(args, 4));
            int askSize = PriceTickConverter.ToSize(Value(args, 5));
            lock (sync)
            {
                if (ticks.ToTicks(bid) <= 0 || ticks.ToTicks(ask) <= 0)
                {
                    return;
                }
                this.bidPrice = bid;
                this.askPrice = ask;
                this.bidSize = bidSize;
                this.askSize = askSize;
                PublishBboLocked(receiveMs, sourceUnixMs);
            }
        }

        /// <summary>
        /// Runs regardless of the options and publishes every trade with positive price, size and
        /// ticks. The side value compares the trade against the last published BBO. At or above the
        /// ask gives 1, at or below the bid gives 2, and anything else gives 0. The ask is checked
        /// first. With bid 400 and ask 401, a trade at 401 gets 1 and one at 400 gets 2; before any
        /// BBO it gets 0.
        /// </summary>
        private void HandleTickByTickAllLast(object[] args)
        {
            long tickTime = Long(args, 2);
            long sourceUnixMs = tickTime > 0 ? tickTime * 1000L : 0L;
            long receiveMs = NowMs();
            double price = Double(args, 3);
            int size = PriceTickConverter.ToSize(Value(args, 4));
            if (price <= 0 || size <= 0)
            {
                return;
            }
            int ticksValue = ticks.ToTicks(price);
            if (ticksValue <= 0)
            {
                return;
            }
            lock (sync)
            {
                byte aggressor = 0;
                if (lastAskTicks > 0 && ticksValue >= lastAskTicks)
                {
                    aggressor = 1;
                }
                else if (lastBidTicks > 0 && ticksValue <= lastBidTicks)
                {
                    aggressor = 2;
                }
                publisher.PublishRaw(new RawEventRecord
                {
                    UnixMs = receiveMs,
                    SourceUnixMs = sourceUnixMs,
                    Sequence = NextSequence(),
                    Kind = 3,
                    PriceTicks = ticksValue,
                    LastTicks = ticksValue,
                    Size = size,
                    TradeVolume = size,
                    TradeSide = aggressor,
                });
            }
        }

        /// <summary>
        /// The L2 form has an extra text argument at index 2 that shifts the remaining fields by
        /// one. Updates are dropped when depth is off, when operation is outside 0..1, position
        /// outside 0..2 or the id is negative. Operation 1 selects the bid side.
        /// </summary>
        private void HandleDepth(object[] args, bool l2)
        {
            int id = Int(args, 1);
            string market = null;
            int position;
            int operation;
            double price;
            int size;
            if (l2)
            {
                market = Text(args[2]);
                position = Int(args, 3);
                operation = Int(args, 4);
                price = Double(args, 5);
                size = PriceTickConverter.ToSize(Value(args, 6));
            }
            else
            {
                position = Int(args, 2);
                operation = Int(args, 3);
                price = Double(args, 4);
                size = PriceTickConverter.ToSize(Value(args, 5));
            }
            if (!options.RequestDepth || operation < 0 || operation > 1 || position < 0 || position > 2 || id < 0)
            {
                return;
            }

            bool isBid = operation == 1;
            int priceTicks = ticks.ToTicks(price);
            // Only a position other than 2 with a positive size needs a positive price; position 2
            // and zero-size updates pass through with any price.
            if (position != 2 && size > 0 && priceTicks <= 0)
            {
                return;
            }

            lock (sync)
            {
                IList<IbkrBookChange> changes = book.Apply(isBid, id, position, priceTicks, size, market);
                for (int i = 0; i < changes.Count; i++)
                {
                    PublishDepthChange(changes[i]);
                }
            }
        }

        /// <summary>
        /// Changes without a positive price are skipped. A removal goes out as operation 2 with
        /// size 0 and its removal semantics, anything else as operation 1 with its size. Every
        /// caller holds sync.
        /// </summary>
        private void PublishDepthChange(IbkrBookChange c)
        {
            if (c.PriceTicks <= 0)
            {
                return;
            }
            long seq = NextSequence();
            long nowMs = NowMs();
            publisher.PublishRaw(new RawEventRecord
            {
                UnixMs = nowMs,
                Sequence = seq,
                Kind = 1,
                Side = (byte)(c.IsBid ? 0 : 1),
                Operation = (byte)(c.Removed ? 2 : 1),
                RemovalSemantics = c.Removed ? (byte)c.RemovalSemantics : (byte)0,
                PriceTicks = c.PriceTicks,
                Size = c.Removed ? 0 : c.Size,
                Position = c.Position,
                VenueDepth = c.VenueDepth,
            });
        }

        /// <summary>
        /// Callers must hold sync. Negative sizes are clamped to 0, and prices are converted now,
        /// so a later ticks.Update can change the ticks published for the same stored price.
        /// </summary>
        private void PublishBboLocked(long receiveMs, long sourceUnixMs = 0)
        {
            int bidTicks = ticks.ToTicks(bidPrice);
            int askTicks = ticks.ToTicks(askPrice);
            int bs = bidSize < 0 ? 0 : bidSize;
            int az = askSize < 0 ? 0 : askSize;
            PublishBboTicksLocked(receiveMs, bidTicks, bs, askTicks, az, sourceUnixMs);
        }

        private void PublishBboTicksLocked(long receiveMs, int bidTicks, int bs, int askTicks, int az, long sourceUnixMs = 0)
        {
            // Skips only when nothing is positive now and nothing positive was published last, so
            // a move from a live quote to an empty one is still published once.
            if (bidTicks <= 0 && askTicks <= 0 && lastBidTicks <= 0 && lastAskTicks <= 0)
            {
                return;
            }
            // Unchanged quotes are dropped. For example, after 400x5 / 401x3 was published, the
            // same values again publish nothing.
            if (bidTicks == lastBidTicks && askTicks == lastAskTicks && bs == lastBidSize && az == lastAskSize)
            {
                return;
            }
            lastBidTicks = bidTicks;
            lastAskTicks = askTicks;
            lastBidSize = bs;
            lastAskSize = az;
            publisher.PublishRaw(new RawEventRecord
            {
                UnixMs = receiveMs,
                Sequence = NextSequence(),
                Kind = 2,
                BidTicks = bidTicks,
                AskTicks = askTicks,
                BidSize = bs,
                AskSize = az,
                SourceUnixMs = sourceUnixMs,
            });
        }

        private long NextSequence()
        {
            // Interlocked keeps the increment atomic; every caller in this class also holds sync.
            return Interlocked.Increment(ref sequence);
        }

        /// <summary>
        /// Unsubscribes first so no client-connect replay starts during teardown, then disposes the
        /// three events.
        /// </summary>
        public void Dispose()
        {
            if (publisher != null)
            {
                publisher.ClientConnected -= OnPipeClientConnected;
            }
            NextValidIdReceived.Dispose();
            ContractDetailsFinished.Dispose();
            MarketRulesReceived.Dispose();
        }

        /// <summary>
        /// A null array or an index out of range yields null, so Int, Long and Double return 0 and
        /// Text returns an empty string for missing arguments.
        /// </summary>
        private static object Value(object[] args, int index)
        {
            if (args == null || index < 0 || index >= args.Length)
            {
                return null;
            }
            return args[index];
        }

        /// <summary>
        /// A value that cannot be converted also gives 0. A missing kind therefore reads as 0,
        /// which HandleTickSize treats as a bid size.
        /// </summary>
        private static int Int(object[] args, int index)
        {
            object value = Value(args, index);
            if (value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        private static long Long(object[] args, int index)
        {
            object value = Value(args, index);
            if (value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(value);
            }
            catch
            {
                return 0;
            }
        }

        private static double Double(object[] args, int index)
        {
            object value = Value(args, index);
            if (value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
                return 0;
            }
        }

        private static string Text(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        private static double DoubleProperty(object target, string name)
        {
            if (target == null)
            {
                return 0;
            }
            PropertyInfo prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                return 0;
            }
            object value = prop.GetValue(target, null);
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// UTC wall-clock milliseconds, used as UnixMs on every record and as the receive time for
        /// quotes and trades.
        /// </summary>
        internal static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
