/*
 * Codes 1 and 2 match Apply's trade sides: buy, then sell.
 */
namespace BrasaZo
{
    internal enum AggressorSide
    {
        Unknown = 0,
        Buy = 1,
        Sell = 2,
    }
}
