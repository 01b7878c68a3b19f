/*
 * Size caps are measured in UTF-8 bytes. RequireBounded returns null and values up to 16 KiB
 * unchanged and throws for larger ones.
 */
using System.Text;

namespace QuavoLio.Lookup.Contracts;

public static class PresentationLimits
{
    public const int MaximumFieldUtf8Bytes = 16 * 1024;
    public const int MaximumStateUtf8Bytes = 256 * 1024;

    public static string? RequireBounded(string? value, string parameterName) =>
        value is not null && Encoding.UTF8.GetByteCount(value) > MaximumFieldUtf8Bytes
            ? throw new ArgumentOutOfRangeException(parameterName)
            : value;
}
