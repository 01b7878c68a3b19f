/*
 * Validates a registration password's length in Unicode scalar values rather than UTF-16 chars, so
 * a surrogate pair counts once. It also compares a password with its confirmation scalar by
 * scalar. Both methods decode with Rune.DecodeFromUtf16 and return false on any malformed UTF-16,
 * such as an unpaired surrogate.
 */
using System.Buffers;
using System.Text;

namespace QuavoLio.Core.Auth;

public static class RegistrationPasswordPolicy
{
    public const int MinimumUnicodeScalarCount = 8;
    public const int MaximumUnicodeScalarCount = 128;

    public static bool IsValid(string password)
    {
        ArgumentNullException.ThrowIfNull(password);

        var scalarCount = 0;
        var remaining = password.AsSpan();
        while (!remaining.IsEmpty)
        {
            // A lone surrogate yields InvalidData or NeedMoreData, which rejects the password.
            if (Rune.DecodeFromUtf16(remaining, out _, out var consumed) != OperationStatus.Done)
            {
                return false;
            }

            scalarCount++;
            // Returning here stops decoding oversized input at the 129th scalar.
            if (scalarCount > MaximumUnicodeScalarCount)
            {
                return false;
            }

            remaining = remaining[consumed..];
        }

        // Four emoji are eight chars but only four scalars, so they fail the minimum.
        return scalarCount >= MinimumUnicodeScalarCount;
    }

    public static bool MatchesConfirmation(string password, string confirmation)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(confirmation);

        var passwordRemaining = password.AsSpan();
        var confirmationRemaining = confirmation.AsSpan();
        while (!passwordRemaining.IsEmpty && !confirmationRemaining.IsEmpty)
        {
            var firstStatus = Rune.DecodeFromUtf16(passwordRemaining, out var firstRune, out var firstConsumed);
            var secondStatus = Rune.DecodeFromUtf16(confirmationRemaining, out var secondRune, out var secondConsumed);
            if (firstStatus != OperationStatus.Done ||
                secondStatus != OperationStatus.Done ||
                firstRune.Value != secondRune.Value)
            {
                return false;
            }

            passwordRemaining = passwordRemaining[firstConsumed..];
            confirmationRemaining = confirmationRemaining[secondConsumed..];
        }

        // Leftover input on one side means a mismatch, as with abc against abcd.
        return passwordRemaining.IsEmpty && confirmationRemaining.IsEmpty;
    }
}
