/*
 * Decides whether an IP address may be used for a direct connection, and filters lists of
 * addresses down to the usable ones. Loopback, unspecified, private, link-local, documentation and
 * multicast ranges are rejected, and so is any address family other than IPv4 or IPv6.
 */
using System.Net;
using System.Net.Sockets;

namespace QuavoLio.Core.Networking;

public static class DirectAddressPolicy
{
    public static bool IsAllowed(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // Loopback and the unspecified addresses are rejected first, for both families.
        if (IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            var first = bytes[0];
            var second = bytes[1];

            // Ranges are matched on the first two octets only, so each rule excludes whole /16
            // blocks; for example, 192.0.x.x and 192.2.x.x are rejected whatever their last two
            // octets are.
            var disallowed = first is 0 or 10 or 127
                || (first == 169 && second == 254)
                || (first == 172 && second is >= 16 and <= 31)
                || (first == 192 && second == 0)
                || (first == 192 && second == 168)
                || (first == 192 && second == 2)
                || (first == 100 && second is >= 64 and <= 127)
                || (first == 198 && second is 18 or 19)
                || (first == 198 && second == 51)
                || (first == 203 && second == 0);
            return !disallowed && first < 224;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var bytes = address.GetAddressBytes();
            // Matches the 2001:db8::/32 documentation prefix by its first four bytes.
            var isDocumentation = bytes[0] == 0x20 && bytes[1] == 0x01
                && bytes[2] == 0x0d && bytes[3] == 0xb8;
            return !isDocumentation
                && !address.IsIPv6LinkLocal
                && !address.IsIPv6SiteLocal
                && !address.IsIPv6Multicast
                && !address.IsIPv6UniqueLocal;
        }

        return false;
    }

    public static IPAddress[] Filter(IEnumerable<IPAddress> addresses)
    {
        // Distinct runs after the check and keeps first-seen order, so duplicate allowed addresses
        // appear once in their original position.
        return addresses.Where(IsAllowed).Distinct().ToArray();
    }
}

/// <summary>
/// Signals a failure in the direct networking path; it derives from IOException so callers catching
/// I/O errors also catch it.
/// </summary>
public sealed class DirectNetworkException : IOException
{
    public DirectNetworkException(string message)
        : base(message)
    {
    }

    public DirectNetworkException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
