/*
 * Guard helpers that throw ArgumentException or ArgumentOutOfRangeException when an upload value
 * falls outside its allowed shape. They check for defined enum members, integers within zero to an
 * inclusive maximum, UTC timestamps within the UploadEventLimits bounds, and short tokens drawn
 * from a restricted ASCII set. Each helper takes the caller's parameter name, so the exception
 * identifies the offending argument.
 */
namespace QuavoLio.Core.Diagnostics;

internal static class UploadValidation
{
    public static void Enum<T>(T value, string parameterName) where T : struct, Enum
    {
        // Rejects integers cast to the enum that match no named member.
        if (!System.Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    public static void Range(int value, int maximum, string parameterName)
    {
        // Both bounds are inclusive. With maximum 10, the values 0 and 10 pass, while -1 and 11
        // throw.
        if (value < 0 || value > maximum)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    public static void Timestamp(DateTimeOffset value, string parameterName)
    {
        // The offset is checked before the range. The same instant expressed at +02:00 is rejected
        // even when it lies within bounds.
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Upload timestamps must use UTC.", parameterName);
        }
        if (value < UploadEventLimits.EarliestTimestampUtc
            || value > UploadEventLimits.LatestTimestampUtc)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    public static void SafeToken(string value, int maximumLength, string parameterName)
    {
        // A null or empty value throws here, before the length and character checks.
        ArgumentException.ThrowIfNullOrEmpty(value, parameterName);
        // Only ASCII letters, digits and . - _ + are allowed. For example, "1.2.3-beta+7" passes,
        // while "1.2 beta" fails on the space and "é" fails as non-ASCII.
        if (value.Length > maximumLength || value.Any(character =>
            !char.IsAsciiLetterOrDigit(character)
            && character != '.' && character != '-' && character != '_' && character != '+'))
        {
            throw new ArgumentException(
                "Upload identity values must be short safe tokens.",
                parameterName);
        }
    }
}
