/*
 * Converts prices to integer tick counts and sizes to positive whole numbers, doing all arithmetic
 * in decimal. Null, unparsable, non-positive, off-grid and out-of-range inputs all yield 0 rather
 * than an exception, so 0 doubles as the failure result.
 */
using System;
using System.Globalization;

namespace BrasaZo;

internal sealed class PriceTickConverter
{
    private decimal tickSize;
    private decimal priceMultiplier;

    internal PriceTickConverter(double tickSize)
        : this(tickSize, 1d)
    {
    }

    internal PriceTickConverter(double tickSize, double priceMultiplier)
    {
        this.priceMultiplier = NormalizePositive(priceMultiplier, 1m);
        Update(tickSize);
    }

    internal double TickSize => (double)tickSize;

    internal double PriceMultiplier => (double)priceMultiplier;

    internal void Update(double nextTickSize)
    {
        // A non-positive or unconvertible tick size becomes 0, which makes every later ToTicks
        // return 0 until a valid size is set.
        tickSize = NormalizePositive(nextTickSize, 0m);
    }

    internal void UpdatePriceMultiplier(double nextPriceMultiplier)
    {
        priceMultiplier = NormalizePositive(nextPriceMultiplier, 1m);
    }

    internal int ToTicks(double price)
    {
        decimal rawPrice;
        try
        {
            rawPrice = Convert.ToDecimal(price, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }

        return ToTicks(rawPrice);
    }

    internal int ToTicks(object value)
    {
        if (!TryDecimal(value, out var rawPrice))
            return 0;

        return ToTicks(rawPrice);
    }

    /// <summary>
    /// Price times multiplier over tick size must land within 0.000001 of a whole number. With tick
    /// 0.25 and multiplier 1, 4500.25 gives 18001 ticks. 4500.10 gives 18000.4, which returns 0
    /// instead of snapping to the nearest tick.
    /// </summary>
    private int ToTicks(decimal rawPrice)
    {
        if (rawPrice <= 0m || tickSize <= 0m)
            return 0;

        decimal exact;
        try
        {
            exact = rawPrice * priceMultiplier / tickSize;
        }
        catch (OverflowException)
        {
            return 0;
        }

        var rounded = decimal.Round(exact, 0, MidpointRounding.AwayFromZero);
        if (rounded > int.MaxValue || rounded < int.MinValue)
            return 0;

        var ticks = (int)rounded;
        return Math.Abs(exact - rounded) <= 0.000001m ? ticks : 0;
    }

    /// <summary>
    /// Sizes round half away from zero and are clamped to 1..int.MaxValue: 2.5 becomes 3, and 0.4
    /// becomes 1 rather than vanishing. Zero or negative sizes return 0.
    /// </summary>
    internal static int ToSize(object value)
    {
        if (!TryDecimal(value, out var size))
            return 0;

        if (size <= 0m)
            return 0;

        if (size > int.MaxValue)
            return int.MaxValue;

        var normalized = (int)decimal.Round(size, 0, MidpointRounding.AwayFromZero);
        return normalized > 0 ? normalized : 1;
    }

    /// <summary>
    /// Numeric and IConvertible values convert with the invariant culture; anything else is parsed
    /// from its ToString text, and any conversion failure returns false.
    /// </summary>
    private static bool TryDecimal(object value, out decimal result)
    {
        result = 0m;
        if (value is null)
            return false;

        try
        {
            if (value is decimal d)
            {
                result = d;
                return true;
            }

            if (value is double dbl)
            {
                result = Convert.ToDecimal(dbl, CultureInfo.InvariantCulture);
                return true;
            }

            if (value is float fl)
            {
                result = Convert.ToDecimal(fl, CultureInfo.InvariantCulture);
                return true;
            }

            if (value is IConvertible)
            {
                result = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }

            return decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
        catch
        {
            return false;
        }
    }

    private static decimal NormalizePositive(double value, decimal fallback)
    {
        try
        {
            var converted = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return converted > 0m ? converted : fallback;
        }
        catch
        {
            return fallback;
        }
    }
}
