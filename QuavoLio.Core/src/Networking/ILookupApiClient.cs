/*
 * Contract that streams lookup events for one request, cancelled through the token.
 */
using QuavoLio.Core.Lookup;

namespace QuavoLio.Core.Networking;

public interface ILookupApiClient
{
    IAsyncEnumerable<LookupEvent> StreamLookupAsync(
        LookupRequest request,
        CancellationToken cancellationToken);
}
