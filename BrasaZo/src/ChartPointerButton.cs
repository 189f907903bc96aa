/*
 * Four pointer button values with fixed numbers, None being zero.
 */
namespace BrasaZo
{
    internal enum ChartPointerButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 3
    }
}
