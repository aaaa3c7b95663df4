/*
 * Reproduces JavaScript number behaviour in .NET: safe-integer checks, Math.round-style rounding
 * and Number-to-string output, all in the invariant culture.
 */
namespace Prirovia.Desktop.Session;

using System.Globalization;
using System.Numerics;

internal static class JsNumber
{
    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    public const double MaxSafeInteger = 9007199254740991;

    public static bool IsSafeInteger(double value) =>
        double.IsFinite(value) && Math.Floor(value) == value && Math.Abs(value) <= MaxSafeInteger;

    public static double Round(double value)
    {
        if (!double.IsFinite(value))
        {
            return value;
        }
        double floor = Math.Floor(value);
        // Halves round toward positive infinity: 2.5 gives 3, but -2.5 gives floor -3 plus 1,
        // which is -2.
        return value - floor >= 0.5 ? floor + 1 : floor;
    }

    public static string ToFixed(double value, int digits) =>
        value.ToString("F" + digits, CultureInfo.InvariantCulture);

    public static string ToString(double value)
    {
        if (double.IsNaN(value))
        {
            return "NaN";
        }
        if (double.IsPositiveInfinity(value))
        {
            return "Infinity";
        }
        if (double.IsNegativeInfinity(value))
        {
            return "-Infinity";
        }
        if (value == 0)
        {
            return "0";
        }
        // Integers below 1e21 print all their digits, e.g. 1e20 as "100000000000000000000",
        // instead of in exponent form.
        if (Math.Floor(value) == value && Math.Abs(value) < 1e21)
        {
            return new BigInteger(value).ToString(CultureInfo.InvariantCulture);
        }
        // Other values use round-trip formatting with a lowercase exponent marker.
        return value.ToString("R", CultureInfo.InvariantCulture)
            .Replace("E+", "e+", StringComparison.Ordinal)
            .Replace("E-", "e-", StringComparison.Ordinal);
    }
}
