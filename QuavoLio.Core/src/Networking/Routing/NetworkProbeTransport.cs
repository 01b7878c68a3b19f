/*
 * Measures one route by posting a fixed 32 KiB multipart body to its probe endpoint and timing the
 * round trip. The small JSON reply must echo the request's nonce and byte count. SendAsync admits
 * one probe at a time and hands the work to SendCoreAsync, which maps the failures it catches to
 * RouteProbeException kinds: Interrupted, Unreachable, Service, Contract or Metrics. Dispose
 * cancels a shared lifetime token that every running probe is linked to. The lifetime source is
 * disposed only after both Dispose and any running send have finished.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;

namespace QuavoLio.Core.Networking.Routing;

public sealed class NetworkProbeTransport : INetworkProbeSession
{
    private readonly HttpClient client;
    /// <summary>
    /// Returns a running count of connection attempts; it is read before and after each probe, and
    /// the count must grow for the sample to be accepted.
    /// </summary>
    private readonly Func<long> connectionAttempts;
    private readonly Uri? endpointOverride;
    private readonly TimeProvider timeProvider;
    private readonly CancellationToken lifetimeToken;
    /// <summary>
    /// When true, Dispose also disposes the HttpClient.
    /// </summary>
    private readonly bool ownsClient;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Lock lifetimeGate = new();
    /// <summary>
    /// Under lifetimeGate, sending and cancellationCompleted decide whether SendAsync or Dispose
    /// disposes the lifetime source, whichever finishes last.
    /// </summary>
    private bool sending, disposed, cancellationCompleted, lifetimeDisposed;
    public NetworkProbeTransport(HttpClient client, Func<long> connectionAttempts,
        Uri? endpointOverride = null, TimeProvider? timeProvider = null, bool ownsClient = true)
    {
        this.client = client;
        this.connectionAttempts = connectionAttempts;
        this.endpointOverride = endpointOverride;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.ownsClient = ownsClient;
        // The token is captured once, so later sends link to it without reading from the source,
        // which may already be disposed.
        lifetimeToken = lifetime.Token;
    }
    /// <summary>
    /// Builds exactly 32 * 1024 bytes: the multipart header for one file part, a run of filler
    /// bytes, then the closing boundary. A boundary so long that the framing alone exceeds that
    /// size throws. The fixed total is what the reply's receivedBytes is checked against.
    /// </summary>
    public static byte[] Body(string boundary)
    {
        var prefix = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"image\"; filename=\"probe.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n");
        var suffix = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
        if (prefix.Length + suffix.Length > 32 * 1024) throw new ArgumentOutOfRangeException(nameof(boundary));
        var bytes = new byte[32 * 1024]; prefix.CopyTo(bytes, 0);
        bytes.AsSpan(prefix.Length, bytes.Length - prefix.Length - suffix.Length).Fill(0x61);
        suffix.CopyTo(bytes, bytes.Length - suffix.Length);
        return bytes;
    }
    public async Task<RouteProbeSample> SendAsync(NetworkRoute route, CancellationToken cancellationToken)
    {
        // Only one probe runs at a time; a concurrent call, or a call after Dispose, fails at once
        // as Interrupted with no retry delay.
        lock (lifetimeGate)
        {
            if (disposed || sending) throw new RouteProbeException(RouteProbeFailureKind.Interrupted, 0);
            sending = true;
        }
        // The finally clears sending and, if Dispose completed while this probe ran, disposes the
        // lifetime source here.
        try { return await SendCoreAsync(route, cancellationToken).ConfigureAwait(false); }
        finally { lock (lifetimeGate) { sending = false; DisposeLifetimeIfReady(); } }
    }
    [SuppressMessage("Reliability", "CA2000", Justification = "The request lifetime is bounded by the awaited send operation.")]
    private async Task<RouteProbeSample> SendCoreAsync(NetworkRoute route, CancellationToken cancellationToken)
    {
        // The 5-second deadline runs on timeProvider, so a substituted clock drives it; the linked
        // token fires on caller cancellation, Dispose or the deadline.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5), timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeToken, deadline.Token);
        var start = timeProvider.GetTimestamp();
        var before = connectionAttempts();
        // The nonce goes in a header and forms the multipart boundary, and the JSON reply must
        // echo it back.
        var nonce = Guid.NewGuid().ToString();
        long received = 0;
        long sentBodyBytes = 0;
        var headersReceived = false;
        double retry = 0;
        RouteProbeException? responseFailure = null;
        var uri = endpointOverride ?? NetworkRoutes.ProbeUri(route);
        // Asks for HTTP/2 but accepts a lower version; the negotiated version becomes the reported
        // protocol name.
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower };
        request.Headers.Add("X-Hover-Probe-Nonce", nonce);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.TryAddWithoutValidation("Priority", "u=7");
        var boundary = "HoverProbe-" + nonce;
        request.Content = new ProbeContent(Body(boundary), bytes => Interlocked.Add(ref sentBodyBytes, bytes));
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
        try
        {
            // Returns once headers arrive, so the body can be read under a size cap.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            headersReceived = true;
            retry = RetryAfter(response.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null, timeProvider.GetUtcNow());
            // A non-200 status becomes Service for 429 or any 5xx and Contract otherwise, carrying
            // the Retry-After delay. It is kept in responseFailure so the catch blocks can still
            // rethrow it if cancellation follows.
            responseFailure = response.StatusCode == HttpStatusCode.OK ? null : new(response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500 ? RouteProbeFailureKind.Service : RouteProbeFailureKind.Contract, retry);
            if (responseFailure is not null) throw responseFailure;
            // The reply must be JSON, and the response's request URI must equal the one sent, so a
            // redirected exchange counts as a contract failure.
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
                || response.RequestMessage?.RequestUri is { } requestUri && requestUri != uri) throw new RouteProbeException(RouteProbeFailureKind.Contract, retry);
            if (response.Content.Headers.ContentLength > 1024) throw new RouteProbeException(RouteProbeFailureKind.Contract, retry);
            await using var input = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            // The 1025-byte buffer lets a single read cross the 1024-byte cap; reads of 1000 then
            // 30 bytes reach 1030 and throw before the second chunk is stored.
            var chunk = new byte[1025]; int read;
            while ((read = await input.ReadAsync(chunk, linked.Token).ConfigureAwait(false)) > 0)
                if ((received += read) > 1024) throw new RouteProbeException(RouteProbeFailureKind.Contract, retry);
                else body.Write(chunk, 0, read);
            linked.Token.ThrowIfCancellationRequested();
            try
            {
                using var document = JsonDocument.Parse(body.ToArray());
                var root = document.RootElement;
                // The reply must be an object with probeVersion 1, the same nonce and
                // receivedBytes equal to the 32768-byte body; unparsable JSON also maps to
                // Contract.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("probeVersion", out var version)
                    || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number) || number != 1
                    || !root.TryGetProperty("nonce", out var echoed) || echoed.ValueKind != JsonValueKind.String
                    || echoed.GetString() != nonce || !root.TryGetProperty("receivedBytes", out var echoedBytes)
                    || echoedBytes.ValueKind != JsonValueKind.Number || !echoedBytes.TryGetInt32(out var echoedReceived)
                    || echoedReceived != 32 * 1024) throw new RouteProbeException(RouteProbeFailureKind.Contract, retry);
            }
            catch (JsonException error) { throw new RouteProbeException(RouteProbeFailureKind.Contract, retry, error); }
            linked.Token.ThrowIfCancellationRequested();
            // A count that did not rise means no new connection was seen, so the timing is
            // rejected as Metrics. A success is reported as a cold, single-transaction sample.
            if (connectionAttempts() <= before) throw new RouteProbeException(RouteProbeFailureKind.Metrics, retry);
            return new(route, ProbeConnection.Cold, timeProvider.GetElapsedTime(start).TotalMilliseconds, false,
                "http/" + response.Version, Interlocked.Read(ref sentBodyBytes), received, 1, false);
        }
        catch (RouteProbeException error) when (cancellationToken.IsCancellationRequested || lifetimeToken.IsCancellationRequested)
        {
            // A failure status with a positive Retry-After wins over cancellation, so the delay
            // reaches the caller. Other errors raised under caller or lifetime cancellation become
            // Interrupted with zero delay.
            if (responseFailure?.RetryAfterSeconds > 0) throw responseFailure;
            throw new RouteProbeException(RouteProbeFailureKind.Interrupted, 0, error);
        }
        catch (OperationCanceledException error)
        {
            if (responseFailure?.RetryAfterSeconds > 0) throw responseFailure;
            if (cancellationToken.IsCancellationRequested || lifetimeToken.IsCancellationRequested)
                throw new RouteProbeException(RouteProbeFailureKind.Interrupted, 0, error);
            // Any other cancellation counts as Unreachable only if no headers arrived, the
            // deadline fired and at least 4950 ms passed. A deadline firing at 5000 ms before
            // headers gives Unreachable, while a cancel at 3000 ms gives Service.
            var elapsed = timeProvider.GetElapsedTime(start).TotalMilliseconds;
            throw new RouteProbeException(!headersReceived && deadline.IsCancellationRequested && elapsed >= 4950 ? RouteProbeFailureKind.Unreachable : RouteProbeFailureKind.Service, retry, error);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or ObjectDisposedException)
        {
            if (responseFailure?.RetryAfterSeconds > 0) throw responseFailure;
            if (cancellationToken.IsCancellationRequested || lifetimeToken.IsCancellationRequested)
                throw new RouteProbeException(RouteProbeFailureKind.Interrupted, 0, error);
            // Transport errors after headers have arrived are always Service.
            throw new RouteProbeException(!headersReceived && IsUnreachable(error) ? RouteProbeFailureKind.Unreachable : RouteProbeFailureKind.Service, retry, error);
        }
    }
    /// <summary>
    /// Apart from HttpRequestException, only IOException counts. An HttpRequestException counts
    /// when its category is a name, connection, TLS, proxy-tunnel or ended-response failure, or
    /// when its inner exception is a socket, authentication or timeout error.
    /// </summary>
    private static bool IsUnreachable(Exception error)
    {
        if (error is not HttpRequestException request) return error is IOException;
        if (request.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError or HttpRequestError.ResponseEnded) return true;
        return request.InnerException is SocketException or System.Security.Authentication.AuthenticationException or TimeoutException;
    }
    /// <summary>
    /// Reads Retry-After as delta seconds or an RFC 1123 date, clamped at 0. "120" gives 120, "-5"
    /// gives 0, a date 30 s after now gives 30, and null or unparsable text gives 0.
    /// </summary>
    public static double RetryAfter(string? value, DateTimeOffset now)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds)) return Math.Max(0, seconds);
        if (!DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)) return 0;
        return Math.Max(0, (date - now).TotalSeconds);
    }
    /// <summary>
    /// Repeated calls do nothing. Cancelling lifetime turns any running probe into Interrupted, and
    /// the owned client is disposed before cancellationCompleted is set.
    /// </summary>
    public void Dispose()
    { lock (lifetimeGate) { if (disposed) return; disposed = true; } try { lifetime.Cancel(); if (ownsClient) client.Dispose(); } finally { lock (lifetimeGate) { cancellationCompleted = true; DisposeLifetimeIfReady(); } } }
    /// <summary>
    /// Runs under lifetimeGate: the source is disposed once, by whichever caller finds no send
    /// active and cancellation complete.
    /// </summary>
    private void DisposeLifetimeIfReady() { if (sending || !cancellationCompleted || lifetimeDisposed) return; lifetimeDisposed = true; lifetime.Dispose(); }
    /// <summary>
    /// Fixed-length content that writes the whole array in one call and reports its length to the
    /// callback only after the write completes.
    /// </summary>
    private sealed class ProbeContent(byte[] bytes, Action<int> copied) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        { await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false); copied(bytes.Length); }
        /// <summary>
        /// A known length lets the request announce Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = bytes.Length; return true; }
    }
}
