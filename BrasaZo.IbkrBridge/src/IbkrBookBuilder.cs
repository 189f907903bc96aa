/*
 * Keeps each side of a positional depth book as an ordered list of rows, where a row's index is
 * its provider position, and turns each positional tick into price-level changes. Apply sums sizes
 * and venue strings by price, applies the insert, update or delete, sums again, and reports each
 * price whose size or venue mix changed, appeared or vanished. Snapshot reports every current
 * level. Clear resets both sides and the observed-position high marks. The before, after and
 * changes collections are reused scratch state, so the list Apply returns is overwritten by the
 * next call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrasaZo
{
    internal sealed class IbkrBookBuilder
    {
        struct BookRow { internal int PriceTicks; internal int Size; internal int Position; internal string Venue; }
        readonly List<BookRow> bids = new List<BookRow>(64);
        readonly List<BookRow> asks = new List<BookRow>(64);
        /// <summary>
        /// Highest position seen with a positive price and size: index 0 holds bids and index 1
        /// holds asks. -1 means none has been seen yet, and the value only grows until Clear.
        /// </summary>
        readonly int[] maxObservedPosition = new[] { -1, -1 };
        readonly Dictionary<int, int> before = new Dictionary<int, int>(128);
        readonly Dictionary<int, int> after = new Dictionary<int, int>(128);
        readonly List<IbkrBookChange> changes = new List<IbkrBookChange>(64);
        readonly Dictionary<int, string> beforeVenues = new Dictionary<int, string>();
        internal void Clear() { bids.Clear(); asks.Clear(); maxObservedPosition[0] = -1; maxObservedPosition[1] = -1; before.Clear(); after.Clear(); changes.Clear(); }
        internal IbkrBookChange[] Snapshot()
        {
            changes.Clear();
            // Here before is only scratch space: the bid levels are emitted before it is refilled
            // with the asks.
            Aggregate(bids, before);
            foreach (var level in before)
                if (level.Key > 0 && level.Value > 0) changes.Add(new IbkrBookChange { IsBid = true, PriceTicks = level.Key, Size = level.Value, Removed = false });
            Aggregate(asks, before);
            foreach (var level in before)
                if (level.Key > 0 && level.Value > 0) changes.Add(new IbkrBookChange { IsBid = false, PriceTicks = level.Key, Size = level.Value, Removed = false });
            for (int i = 0; i < changes.Count; i++) { IbkrBookChange c = changes[i]; c.VenueDepth = EncodeVenues(c.IsBid ? bids : asks, c.PriceTicks); changes[i] = c; }
            // Returns a copy, unlike Apply, so the result survives later calls.
            return changes.ToArray();
        }
        internal IList<IbkrBookChange> Apply(bool isBid, int position, int operation, int priceTicks, int size, string venue = null)
        {
            changes.Clear();
            // Negative positions, and operations other than 0 insert, 1 update and 2 delete,
            // return an empty list and leave the book untouched.
            if (position < 0 || operation < 0 || operation > 2) return changes;
            int side = isBid ? 0 : 1;
            List<BookRow> rows = isBid ? bids : asks;
            // Best price and high mark are captured before the change, because ClassifyRemoval
            // judges a delete against the book as it stood before it.
            int bestBefore = operation == 2 ? BestPrice(rows, isBid) : 0;
            int maxBefore = maxObservedPosition[side];
            if (operation != 2 && priceTicks > 0 && size > 0 && position > maxObservedPosition[side]) maxObservedPosition[side] = position;
            Aggregate(rows, before);
            beforeVenues.Clear();
            // Venue strings are recorded per price before the change, so a level whose total size
            // stays the same but whose venue mix shifts is still reported.
            foreach (int price in before.Keys) beforeVenues[price] = EncodeVenues(rows, price);
            ApplyPositionalRow(rows, position, operation, priceTicks, size);
            // The venue is attached only when the update or insert left a row at this index. A
            // skipped insert or update has position at or past Count.
            if (operation != 2 && size > 0 && priceTicks > 0 && position < rows.Count)
            {
                BookRow r = rows[position]; r.Venue = venue; rows[position] = r;
            }
            Aggregate(rows, after);
            changes.Clear();
            foreach (var level in before)
            {
                // A price that is missing or empty afterwards is reported as removed. Deletes are
                // classified by ClassifyRemoval. A positive-size update that replaced a price
                // gives UnknownOutOfRange, and a zero-size update, which deletes its row, gives
                // ExplicitZero. Example: with bids 100x5 and 99x3, updating position 0 to 100x2
                // yields one change, 100 with size 2.
                int replacement; if (!after.TryGetValue(level.Key, out replacement) || replacement <= 0)
                {
                    DepthRemovalSemantics removalSemantics = operation == 2
                        ? ClassifyRemoval(isBid, priceTicks, position, bestBefore, maxBefore)
                        : (size > 0 ? DepthRemovalSemantics.UnknownOutOfRange : DepthRemovalSemantics.ExplicitZero);
                    changes.Add(new IbkrBookChange { IsBid = isBid, PriceTicks = level.Key, Size = 0, Position = position, Removed = true, RemovalSemantics = removalSemantics });
                }
                else if (replacement != level.Value || beforeVenues[level.Key] != EncodeVenues(rows, level.Key))
                    changes.Add(new IbkrBookChange { IsBid = isBid, PriceTicks = level.Key, Size = replacement, Position = position, Removed = false });
            }
            // Prices present only after the change are reported as new levels, such as an insert
            // of 101x4 at position 0.
            foreach (var level in after)
                if (level.Value > 0 && !before.ContainsKey(level.Key))
                    changes.Add(new IbkrBookChange { IsBid = isBid, PriceTicks = level.Key, Size = level.Value, Position = position, Removed = false });
            for (int i = 0; i < changes.Count; i++) { IbkrBookChange c = changes[i]; c.VenueDepth = c.Removed ? string.Empty : EncodeVenues(rows, c.PriceTicks); changes[i] = c; }
            return changes;
        }

        /// <summary>
        /// Sums the positive-size rows at one price per trimmed venue name, counting blank venues
        /// as UNSPECIFIED. The entries are ordered by venue name (ordinal) and joined with
        /// semicolons as "escaped venue,total,0". Escaping keeps commas and semicolons inside names
        /// from breaking the format. Example: X 5, X 2 and a null venue with 3 give
        /// "UNSPECIFIED,3,0;X,7,0". No matching rows give an empty string.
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
        /// Returns the highest bid or lowest ask among rows with positive price and size, or 0 when
        /// the side has none.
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
        /// A delete counts as ExplicitZero only when its price lies at or behind the best price and
        /// its position lies well inside the observed positions. Example: with maxPosition 9,
        /// positions 8 and 9 give UnknownOutOfRange and position 7 gives ExplicitZero. A bid delete
        /// at 101 when the best bid is 100 also gives UnknownOutOfRange.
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
        /// Clamps at int.MaxValue instead of wrapping. Callers pass only positive sizes, so
        /// int.MaxValue - 1 plus 5 returns int.MaxValue.
        /// </summary>
        private static int AddSizeSaturated(int total, int size)
        {
            if (total > int.MaxValue - size) return int.MaxValue;
            return total + size;
        }

        /// <summary>
        /// Sums the sizes at one price on one side with the same clamp, returning 0 when no row
        /// matches.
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
            // Positions are list indexes, so an insert shifts the rows below it down one place and
            // a delete shifts them up.
            if (operation == 0) ApplyInsert(side, position, priceTicks, size);
            else if (operation == 1) ApplyUpdate(side, position, priceTicks, size);
            else ApplyDelete(side, position);
        }

        static void ApplyInsert(List<BookRow> side, int position, int priceTicks, int size)
        {
            if (priceTicks <= 0 || size <= 0) return;
            var row = new BookRow { PriceTicks = priceTicks, Size = size, Position = position };
            // A position equal to Count appends. Anything further out is dropped, as is a row
            // without a positive price and size.
            if (position > side.Count) return;
            side.Insert(position, row);
        }

        static void ApplyUpdate(List<BookRow> side, int position, int priceTicks, int size)
        {
            if (position < 0 || position >= side.Count) return;
            // A zero or negative size removes the row. A positive size with no positive price
            // leaves the row as it was.
            if (size <= 0) { ApplyDelete(side, position); return; }
            if (priceTicks <= 0) return;
            side[position] = new BookRow { PriceTicks = priceTicks, Size = size, Position = position };
        }

        static void ApplyDelete(List<BookRow> side, int position)
        {
            if (position >= 0 && position < side.Count) side.RemoveAt(position);
        }

        static void Aggregate(List<BookRow> side, Dictionary<int, int> output)
        {
            // Clears the output, then sums sizes per price, skipping rows without a positive price
            // and size.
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
}
