/*
 * Argument guards that throw ArgumentOutOfRangeException with the parameter's name when an enum
 * value has no declared member or a number falls outside zero to maximum inclusive.
 */
namespace QuavoLio.Core.Diagnostics;

internal static class DiagnosticValidation
{
    public static void Enum<T>(T value, string parameterName)
        where T : struct, System.Enum
    {
        if (!System.Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    public static void Range(long value, long maximum, string parameterName)
    {
        if (value is < 0 || value > maximum)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
