/*
 * Clamps int and double values into an inclusive range; both overloads share one check that throws
 * ArgumentException when min exceeds max.
 */
namespace BridaRia.Core;

/// <summary>Utilidades numéricas pequeñas que no conviene repetir en los formularios.</summary>
public static class Numbers
{
    public static int Clamp(this int value, int min, int max)
    {
        EnsureRange(min <= max, min, max);
        // Example: 12.Clamp(0, 10) gives 10, and a value equal to a bound is returned unchanged.
        return value < min ? min : value > max ? max : value;
    }

    public static double Clamp(this double value, double min, double max)
    {
        EnsureRange(min <= max, min, max);
        // A NaN value fails both comparisons and is returned unchanged.
        return value < min ? min : value > max ? max : value;
    }

    private static void EnsureRange(bool isValid, object min, object max)
    {
        if (!isValid)
#pragma warning disable MA0074, MA0101 // string constante fija, CA1303
            throw new ArgumentException($"El mínimo ({min}) no puede ser mayor que el máximo ({max}).", nameof(min));
#pragma warning restore MA0074, MA0101
    }
}
