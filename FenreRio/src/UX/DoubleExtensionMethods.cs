/*
 * Rounds a double to the nearest int, halves to even.
 */
namespace FenreRio.UX;

public static class DoubleExtensionMethods
{
    public static int ToInt(this double value)
    {
        return (int)System.Math.Round(value);
    }
}
