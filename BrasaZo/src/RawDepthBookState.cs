/*
 * Holds a depth book with one entry per price tick and returns sorted copies of it. Seed replaces
 * the contents with the valid entries of an array. Apply then changes the book one depth record at
 * a time: a reset clears it, removals or non-positive sizes delete a level, and any other record
 * inserts or overwrites its level. Snapshot copies the levels and sorts them.
 */
using System;
using System.Collections.Generic;

namespace BrasaZo;

internal sealed class RawDepthBookState
{
    /// <summary>
    /// Keyed by price tick alone, so a later level at the same tick replaces the earlier one
    /// whatever its side.
    /// </summary>
    private readonly Dictionary<int, RawDepthBookLevel> levels = new();

    internal int Count => levels.Count;

    internal void Clear()
    {
        levels.Clear();
    }

    internal void Seed(RawDepthBookLevel[]? source)
    {
        levels.Clear();
        if (source == null)
        {
            return;
        }

        for (int i = 0; i < source.Length; i++)
        {
            RawDepthBookLevel level = source[i];
            // Entries with zero price or non-positive size are skipped; for duplicate prices the
            // later array element wins.
            if (level.PriceTicks == 0 || level.Size <= 0)
            {
                continue;
            }

            levels[level.PriceTicks] = level;
        }
    }

    internal bool TryGet(int priceTicks, out RawDepthBookLevel level)
    {
        return levels.TryGetValue(priceTicks, out level);
    }

    internal void Apply(RawEventRecord record)
    {
        if (record.Kind != RawEventKind.Depth)
        {
            return;
        }

        // Reset is checked before the zero-price guard, so a reset record clears the book even
        // when its price is zero.
        if (record.Operation == (byte)DepthOperation.Reset)
        {
            levels.Clear();
            return;
        }

        if (record.PriceTicks == 0)
        {
            return;
        }

        // Explicit-zero and unknown-out-of-range removals both delete the level, whatever the
        // record's size.
        DepthRemovalSemantics removalSemantics = DepthEventSemantics.ResolveRemoval(record);
        if (removalSemantics == DepthRemovalSemantics.ExplicitZero ||
            removalSemantics == DepthRemovalSemantics.UnknownOutOfRange)
        {
            levels.Remove(record.PriceTicks);
            return;
        }

        if (record.Size <= 0)
        {
            levels.Remove(record.PriceTicks);
            return;
        }

        levels[record.PriceTicks] = new RawDepthBookLevel
        {
            PriceTicks = record.PriceTicks,
            Side = record.Side,
            Size = record.Size
        };
    }

    internal RawDepthBookLevel[] Snapshot()
    {
        if (levels.Count <= 0)
        {
            return Array.Empty<RawDepthBookLevel>();
        }

        RawDepthBookLevel[] result = new RawDepthBookLevel[levels.Count];
        int index = 0;
        foreach (KeyValuePair<int, RawDepthBookLevel> pair in levels)
        {
            result[index++] = pair.Value;
        }

        // Dictionary enumeration order is not defined, so the copy is sorted by ascending price,
        // then side.
        Array.Sort(result, (RawDepthBookLevel a, RawDepthBookLevel b) =>
        {
            int priceCompare = a.PriceTicks.CompareTo(b.PriceTicks);
            return priceCompare != 0 ? priceCompare : a.Side.CompareTo(b.Side);
        });
        return result;
    }
}
