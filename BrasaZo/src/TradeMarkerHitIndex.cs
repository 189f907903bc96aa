/*
 * Collects one flat entry per trade marker drawn in a frame, with its identity, volumes, book
 * split and screen body. AddProjected packs its loose arguments into an Entry and builds the body
 * geometry from eight of them. Clear empties the list for the next frame, and List keeps its
 * capacity.
 */
using System.Collections.Generic;

namespace BrasaZo
{
    /// <summary>
    /// The trade markers drawn in a frame, with their screen geometry, for hover and click.
    /// </summary>
    internal sealed class TradeMarkerHitIndex
    {
        /// <summary>
        /// Entry is a value type, so the list holds copies. Changing an entry read out of it leaves
        /// the stored one as it was.
        /// </summary>
        internal struct Entry
        {
            internal string Instrument;
            internal ulong MarkerId;
            internal int Key;
            internal long TimeMs;
            internal int PriceTicks;
            internal ProjectedTradeHitGeometry Geometry;
            internal float X, Y;
            internal int Volume, BuyVolume, SellVolume, NeutralVolume, PrintCount, Kind, Shape;
            internal float BidPercent, AskPercent, Rotation;
            internal int Priority;
            internal bool BookDepthAvailable;
        }

        /// <summary>
        /// The list starts with room for 1024 entries. Entries stay in the order they were added.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>(1024);

        internal void Clear() => entries.Clear();

        internal void AddProjected(string instrument, ulong markerId, int key, long timeMs, int priceTicks,
            float centerX, float centerY, float baseX, float baseY, float topX, float topY, float bodyRadiusPx, float depth,
            float x, float y, int volume, int buy, int sell, int neutral, int printCount, int kind, int shape,
            float bidPct, float askPct, float rotation, int priority, bool bookDepthAvailable)
        {
            // The centre, base, top, radius and depth arguments fill the geometry in the same
            // order. X and Y are kept beside it as given.
            entries.Add(new Entry
            {
                Instrument = instrument, MarkerId = markerId, Key = key, TimeMs = timeMs, PriceTicks = priceTicks,
                Geometry = new ProjectedTradeHitGeometry { CenterX = centerX, CenterY = centerY, BaseX = baseX, BaseY = baseY, TopX = topX, TopY = topY, BodyRadiusPx = bodyRadiusPx, Depth = depth },
                X = x, Y = y, Volume = volume, BuyVolume = buy, SellVolume = sell, NeutralVolume = neutral, PrintCount = printCount, Kind = kind, Shape = shape,
                BidPercent = bidPct, AskPercent = askPct, Rotation = rotation, Priority = priority, BookDepthAvailable = bookDepthAvailable,
            });
        }
    }
}
