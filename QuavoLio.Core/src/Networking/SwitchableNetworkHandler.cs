/*
 * Sends each request through whichever inner handler is current, so Swap can install a new handler
 * while requests already in flight keep the old one. Each handler sits in an entry that counts
 * leases. SendAsync takes a lease under the lock, and the lease is handed back when the response
 * content is disposed or when the send fails. Swap and Dispose retire the old entry, which cancels
 * its token so sends and body reads still using it stop. The entry's invoker is disposed in the
 * background once its last lease is returned. Response content and streams are wrapped so that
 * body reads observe the same retirement token.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace QuavoLio.Core.Networking;

/// <summary>
/// Replaces an HTTP handler without replacing clients.
/// </summary>
public sealed class SwitchableNetworkHandler : HttpMessageHandler
{
    /// <summary>
    /// Pairs one invoker with a lease count, a retired flag and a disposed flag; the disposed flag
    /// makes sure disposal happens at most once.
    /// </summary>
    private sealed class HandlerEntry
    {
        private readonly CancellationTokenSource retirement = new();
        private int leases;
        private int retired;
        private int disposed;

        public HandlerEntry(HttpMessageHandler handler)
        {
            Invoker = new HttpMessageInvoker(handler, disposeHandler: true);
        }

        public HttpMessageInvoker Invoker { get; }
        public CancellationToken RetirementToken => retirement.Token;

        public void Acquire()
        {
            Interlocked.Increment(ref leases);
        }

        public void Release()
        {
            // Retire sets its flag before reading the count, and Release decrements before reading
            // the flag, so whichever runs second sees both conditions. If both see them,
            // DisposeOnce's exchange lets only one proceed.
            if (Interlocked.Decrement(ref leases) == 0 && Volatile.Read(ref retired) != 0)
                DisposeOnce();
        }

        public void Retire()
        {
            // Cancelling first interrupts sends and reads that hold leases on this entry, so the
            // lease count can drain to zero.
            retirement.Cancel();
            Volatile.Write(ref retired, 1);

            if (Volatile.Read(ref leases) == 0)
                DisposeOnce();
        }

        private void DisposeOnce()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Disposal is queued to the thread pool rather than run by whoever returned the last
            // lease. The invoker, which owns its handler, is disposed before the token source.
            _ = Task.Run(() =>
            {
                try { Invoker.Dispose(); }
                finally { retirement.Dispose(); }
            });
        }
    }

    private HandlerEntry current;
    private bool disposed;
    private readonly object gate = new();

    public SwitchableNetworkHandler(HttpMessageHandler initial)
    {
        current = new HandlerEntry(initial);
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HandlerEntry entry;
        // Selecting the entry and acquiring the lease under the same lock as Swap stops an entry
        // with zero leases from being retired and disposed between selection and acquisition.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            entry = current;
            entry.Acquire();
        }

        // The send stops if either the caller cancels or this entry is retired by Swap or Dispose.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, entry.RetirementToken);
        try
        {
            var response = await entry.Invoker
                .SendAsync(request, lifetime.Token)
                .ConfigureAwait(false);
            // From here the wrapper content owns the lease and the linked source, so disposing the
            // response releases both.
            response.Content = new LeaseContent(response.Content, lifetime, entry.Release);
            return response;
        }
        catch
        {
            // When the send fails, no content wrapper exists to own these, so they are released
            // here before rethrowing.
            lifetime.Dispose();
            entry.Release();
            throw;
        }
    }

    public void Swap(HttpMessageHandler replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        HandlerEntry previous;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            previous = current;
            current = new HandlerEntry(replacement);
        }
        // Retirement runs outside the lock because it may cancel callbacks and queue disposal.
        previous.Retire();
    }

    protected override void Dispose(bool disposing)
    {
        // The finalizer path does nothing; entries are only retired on explicit disposal.
        if (!disposing) return;
        HandlerEntry previous;
        lock (gate)
        {
            // A repeated Dispose returns here, so the entry is retired only once.
            if (disposed) return;
            disposed = true;
            previous = current;
        }
        previous.Retire();
        base.Dispose(disposing);
    }

    private sealed class LeaseContent : HttpContent
    {
        private readonly HttpContent inner;
        private readonly CancellationTokenSource lifetime;
        private readonly Action release;
        private int disposed;

        public LeaseContent(HttpContent inner, CancellationTokenSource lifetime, Action release)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.lifetime = lifetime;
            this.release = release ?? throw new ArgumentNullException(nameof(release));
            // Copying the headers lets callers still see the inner content's type and length
            // through the wrapper.
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override void Dispose(bool disposing)
        {
            // The exchange makes the lease be returned only once, and the finally block returns it
            // even if the inner dispose throws.
            if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
            {
                try { inner.Dispose(); }
                finally
                {
                    lifetime.Dispose();
                    release();
                }
            }
            base.Dispose(disposing);
        }

        protected override async Task<Stream> CreateContentReadStreamAsync()
        {
            // Project the handler lease onto the response body. The inner invoker may
            // finish returning headers before the caller copies and disposes this body,
            // so keeping HttpClientHandler.Dispose out of that SendAsync scope is not
            // sufficient by itself: the outer content still borrows its connection.
            lifetime.Token.ThrowIfCancellationRequested();
            // The returned stream checks the retirement token on every read, not just when it is
            // opened.
            return new RetirementStream(
                await inner.ReadAsStreamAsync(lifetime.Token).ConfigureAwait(false),
                lifetime.Token);
        }

        protected override bool TryComputeLength(out long length)
        {
            // The length comes from the inner content's header; without that header the length is
            // reported as unknown.
            if (inner.Headers.ContentLength is { } innerLength)
            {
                length = innerLength;
                return true;
            }

            length = 0;
            return false;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            return inner.CopyToAsync(stream, lifetime.Token);
        }

        protected override async Task SerializeToStreamAsync(
            Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // Either the caller's token or retirement of the entry cancels the copy.
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token, cancellationToken);
            combined.Token.ThrowIfCancellationRequested();
            await inner.CopyToAsync(stream, combined.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A read-only pass-through stream that refuses reads once the handler lease's token is
    /// cancelled.
    /// </summary>
    private sealed class RetirementStream(Stream inner, CancellationToken lifetime) : Stream
    {
        private readonly Stream inner = inner;
        private readonly CancellationToken lifetime = lifetime;

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position
        {
            get => inner.Position;
            set => inner.Position = value;
        }

        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Synchronous reads only check the token before they start; a read that is already
            // blocked is not interrupted.
            lifetime.ThrowIfCancellationRequested();
            return inner.Read(buffer, offset, count);
        }

        /// <summary>
        /// This forwards to the Memory overload, so both async paths use the same linked token.
        /// </summary>
        public override Task<int> ReadAsync(
            byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask<int> ReadAsync(
            Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime, cancellationToken);
            combined.Token.ThrowIfCancellationRequested();
            return await inner.ReadAsync(buffer, combined.Token).ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the inner stream is disposed here; the lease stays held until the owning
            // content is disposed.
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
