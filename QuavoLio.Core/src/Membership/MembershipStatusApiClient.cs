using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Networking;

namespace QuavoLio.Core.Membership;

/// <summary>
/// Reads the account's plan, quota and entitlement from <c>v1/membership/status</c> with the
/// account's bearer token; an answer that breaks <see cref="MembershipStatus.IsValid"/> is refused.
/// </summary>
public sealed class MembershipStatusApiClient : IMembershipStatusService
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly HttpClient httpClient;
    private readonly IAccessTokenProvider tokenProvider;
    private readonly LookupApiOptions options;
    private readonly TimeProvider timeProvider;

    public MembershipStatusApiClient(HttpClient httpClient, IAccessTokenProvider tokenProvider, LookupApiOptions options, TimeProvider? timeProvider = null)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<MembershipStatus> FetchStatusAsync(CancellationToken cancellationToken)
    {
        using var deadline = new CancellationTokenSource(RequestTimeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            return await FetchCoreAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            throw new MembershipStatusApiException(MembershipStatusFailureKind.Network, "Membership status request timed out.", innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new MembershipStatusApiException(MembershipStatusFailureKind.Network, "Membership status request failed.", innerException: exception);
        }
    }

    // After an unauthorized response the request is sent once more with a renewed token.
    private async Task<MembershipStatus> FetchCoreAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            string token;
            try
            {
                token = await tokenProvider.GetAccessTokenAsync(attempt > 0, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthException exception)
            {
                throw new MembershipStatusApiException(MembershipStatusFailureKind.Auth, "Membership status authentication failed.", innerException: exception);
            }
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new MembershipStatusApiException(MembershipStatusFailureKind.Unauthenticated, "An access token is required.");
            }
            using var request = options.CreateRequest(HttpMethod.Get, "v1/membership/status");
            request.Headers.Authorization = new("Bearer", token);
            request.Headers.Accept.Add(new("application/json"));
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (attempt == 0) continue;
                throw new MembershipStatusApiException(MembershipStatusFailureKind.Unauthenticated, "Membership status authorization failed.", response.StatusCode);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new MembershipStatusApiException(MembershipStatusFailureKind.Http, $"Membership status failed with HTTP {(int)response.StatusCode}.", response.StatusCode);
            }
            try
            {
                var status = await response.Content.ReadFromJsonAsync<MembershipStatus>(JsonOptions, cancellationToken).ConfigureAwait(false);
                if (status is { IsValid: true })
                {
                    return status;
                }
            }
            catch (JsonException exception)
            {
                throw new MembershipStatusApiException(MembershipStatusFailureKind.InvalidResponse, "Membership status did not match the expected contract.", response.StatusCode, exception);
            }
            throw new MembershipStatusApiException(MembershipStatusFailureKind.InvalidResponse, "Membership status did not match the expected contract.", response.StatusCode);
        }
    }
}
