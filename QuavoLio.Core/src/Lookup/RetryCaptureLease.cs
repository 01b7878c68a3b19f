/*
 * Holds a copy of a capture's PNG bytes in a caller-supplied memory owner so that retry lookup
 * requests can be built from it during a bounded window. The window is enforced in two ways:
 * TryCreateRequest and IsAvailable compare the clock with the deadline, and a one-shot timer
 * disposes the lease when the window ends. A successful request ends the deadline until
 * BeginRetryWindow starts a new one. A version counter, advanced under the gate on each state
 * change, turns stale timer callbacks into no-ops. Disposal zeroes the bytes and releases the
 * owner outside the lock.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Threading;

namespace QuavoLio.Core.Lookup;

/// <summary>Owns a disposable byte lease for a bounded retry window.</summary>
public sealed class RetryCaptureLease : IDisposable
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(60);

    private readonly object gate = new();
    private readonly LookupTriggerContext context;
    private readonly CaptureResult capture;
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan lifetime;
    /// <summary>
    /// Null means disposed, and each public path checks it under the gate.
    /// </summary>
    private IMemoryOwner<byte>? owner;
    /// <summary>
    /// Null while the owner is live means no deadline, because a request already consumed the
    /// window.
    /// </summary>
    private DateTimeOffset? expiresAt;
    private ITimer? expiryTimer;
    private long expiryVersion;

    public RetryCaptureLease(
        LookupRequest request,
        IMemoryOwner<byte> owner,
        TimeProvider? timeProvider = null,
        TimeSpan? lifetime = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(owner);
        var effectiveLifetime = lifetime ?? DefaultLifetime;
        if (effectiveLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }

        // This throws before the lease takes the owner, so the caller still has to dispose it.
        if (owner.Memory.Length < request.Capture.PngBytes.Length)
        {
            throw new ArgumentException(
                "The memory owner is too small for the capture.",
                nameof(owner));
        }

        request.Capture.PngBytes.Span.CopyTo(owner.Memory.Span);
        this.owner = owner;
        context = request.Context;
        // For example, a 1000-byte PNG in a 4096-byte buffer becomes a 1000-byte slice, so
        // requests read the leased copy.
        capture = request.Capture with
        {
            PngBytes = owner.Memory[..request.Capture.PngBytes.Length],
        };
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.lifetime = effectiveLifetime;
        BeginRetryWindow();
    }

    /// <summary>Creates-or-rejects one bounded retry request for the same live capture.</summary>
    public bool TryCreateRequest(long generation, out LookupRequest? request)
    {
        ITimer? timerToDispose = null;
        var expired = false;
        lock (gate)
        {
            if (owner is null)
            {
                request = null;
                return false;
            }

            // The deadline is checked directly because the timer may not have fired yet.
            if (expiresAt is { } utcExpiry && timeProvider.GetUtcNow() >= utcExpiry)
            {
                request = null;
                expired = true;
            }
            else
            {
                request = new LookupRequest(
                    context with { Generation = generation, ShellSurface = ShellSurfaceSnapshot.None },
                    capture);
                // Success cancels the deadline and bumps the version, so an already queued
                // callback does nothing. The lease then stays live until Dispose or
                // BeginRetryWindow.
                expiresAt = null;
                timerToDispose = expiryTimer;
                expiryTimer = null;
                expiryVersion++;
            }
        }

        timerToDispose?.Dispose();
        if (request is not null)
        {
            return true;
        }

        if (expired)
        {
            // Expiry releases the buffer at once instead of waiting for the timer.
            Dispose();
        }
        return false;
    }

    public bool IsAvailable
    {
        get
        {
            lock (gate)
            {
                if (owner is not null && (expiresAt is not { } utcExpiry ||
                    timeProvider.GetUtcNow() < utcExpiry))
                {
                    return true;
                }
            }

            // Reading the property disposes an expired lease, and repeating the call is harmless.
            Dispose();
            return false;
        }
    }

    /// <summary>Starts a fresh retry window for the live capture.</summary>
    public void BeginRetryWindow()
    {
        ITimer? timerToDispose;
        lock (gate)
        {
            if (owner is null)
            {
                return;
            }

            timerToDispose = expiryTimer;
            expiresAt = timeProvider.GetUtcNow() + lifetime;
            var version = ++expiryVersion;
            // The version makes canceled, concurrently queued callbacks exact no-ops.
            expiryTimer = timeProvider.CreateTimer(static state =>
            {
                var callback = (ExpiryTimerState)state!;
                callback.Lease.Dispose(callback.Version);
            }, new ExpiryTimerState(this, version), lifetime, Timeout.InfiniteTimeSpan);
        }

        // The replaced timer is disposed after the lock is released.
        timerToDispose?.Dispose();
    }

    public void Dispose() => Dispose(null);

    private void Dispose(long? expectedVersion)
    {
        IMemoryOwner<byte>? ownerToDispose;
        ITimer? timerToDispose;
        lock (gate)
        {
            // Only timer callbacks pass a version. For example, a window started at version 3 and
            // then consumed by a request moves to 4, so the callback carrying 3 returns.
            if (expectedVersion is not null && expectedVersion != expiryVersion)
            {
                return;
            }

            ownerToDispose = owner;
            owner = null;
            expiresAt = null;
            timerToDispose = expiryTimer;
            expiryTimer = null;
            expiryVersion++;
        }

        if (ownerToDispose is not null)
        {
            // The capture bytes are wiped before the memory goes back to its owner.
            CryptographicOperations.ZeroMemory(ownerToDispose.Memory.Span);
            ownerToDispose.Dispose();
        }
        timerToDispose?.Dispose();
    }

    private sealed record ExpiryTimerState(RetryCaptureLease Lease, long Version);
}
