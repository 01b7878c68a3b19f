// Stand-in for QuavoLio.Native, the product's native input and capture component (keyboard and
// mouse hooks, screen capture), which is not part of this repository. It holds only the members
// that the compatibility agent calls: its capture returns a real PNG of the requested area, and
// its input monitor raises its events when a caller of the stand-in asks it to (RaiseTriggered,
// RaiseRegionTriggered, RaiseRegionSelection, RaiseOverlayInteraction); it installs no hooks.
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace QuavoLio.Native;

public enum ShortcutKind
{
    KeyChord,
    SideButton
}

public enum CaptureError
{
    Succeeded,
    ProviderUnavailable,
    CaptureNotAvailable,
    InvalidGeometry,
    OutputTooLarge,
    PngTooLarge,
    InvalidFrame,
    EncodeFailed,
    SystemError
}

public enum RegionSelectionPhase
{
    Pressed,
    Began,
    Changed,
    Completed,
    Cancelled
}

public enum OverlayInteractionKind
{
    Move,
    Close
}

/// <summary>An area of <see cref="Width"/> by <see cref="Height"/> pixels centred on the pointer.</summary>
public sealed class CaptureRequest(int pointerX, int pointerY, bool includeCursor, bool fullMonitor)
{
    public int PointerX { get; } = pointerX;
    public int PointerY { get; } = pointerY;
    public bool IncludeCursor { get; } = includeCursor;
    public bool FullMonitor { get; } = fullMonitor;
    public int Width { get; init; } = 320;
    public int Height { get; init; } = 120;
}

public sealed class CaptureResult
{
    public CaptureError Error { get; init; }
    public int NativeCode { get; init; }
    public string Provider { get; init; } = "gdi";
    public uint Rotation { get; init; } = 1;
    private byte[] png = [];

    public IBuffer PngBytes => png.AsBuffer();
    public int Width { get; init; }
    public int Height { get; init; }
    public int HotspotX { get; init; }
    public int HotspotY { get; init; }
    public uint Dpi { get; init; } = 96;
    public long CaptureUs { get; init; }
    public long NormalizeUs { get; init; }
    public long EncodeUs { get; init; }

    internal void SetPng(byte[] bytes) => png = bytes;

    /// <summary>Zeroes and releases the image bytes.</summary>
    public void ClearPngBytes()
    {
        Array.Clear(png);
        png = [];
    }
}

public sealed class TriggerEventArgs(int pointerX, int pointerY, long triggerQpc, long qpcFrequency, uint foregroundProcessId, long monitorHandle, uint dpi)
{
    public int PointerX { get; } = pointerX;
    public int PointerY { get; } = pointerY;
    public long TriggerQpc { get; } = triggerQpc;
    public long QpcFrequency { get; } = qpcFrequency;
    public uint ForegroundProcessId { get; } = foregroundProcessId;
    public long MonitorHandle { get; } = monitorHandle;
    public uint Dpi { get; } = dpi;
}

public sealed class RegionSelectionEventArgs(RegionSelectionPhase phase, int startX, int startY, int currentX, int currentY, ulong timestampMs)
{
    public RegionSelectionPhase Phase { get; } = phase;
    public int StartX { get; } = startX;
    public int StartY { get; } = startY;
    public int CurrentX { get; } = currentX;
    public int CurrentY { get; } = currentY;
    public ulong TimestampMs { get; } = timestampMs;
}

public sealed class OverlayInteractionEventArgs(OverlayInteractionKind kind, long generation)
{
    public OverlayInteractionKind Kind { get; } = kind;
    public long Generation { get; } = generation;
}

/// <summary>The shortcut monitor: it raises its events while started, on its caller's request.</summary>
public sealed class InputMonitor
{
    internal InputMonitor(ShortcutKind kind, uint scanCode, uint modifiers, ShortcutKind regionKind, uint regionScanCode, uint regionModifiers)
    {
        Shortcut = (kind, scanCode, modifiers);
        RegionShortcut = (regionKind, regionScanCode, regionModifiers);
    }

    public event TypedEventHandler<InputMonitor, TriggerEventArgs>? Triggered;
    public event TypedEventHandler<InputMonitor, TriggerEventArgs>? RegionTriggered;
    public event TypedEventHandler<InputMonitor, RegionSelectionEventArgs>? RegionSelectionRequested;
    public event TypedEventHandler<InputMonitor, OverlayInteractionEventArgs>? OverlayInteractionRequested;

    public (ShortcutKind Kind, uint ScanCode, uint Modifiers) Shortcut { get; }
    public (ShortcutKind Kind, uint ScanCode, uint Modifiers) RegionShortcut { get; }
    public bool IsRunning { get; private set; }
    public bool RegionSelectionEnabled { get; private set; }
    public long ShortcutTarget { get; private set; } = -1;
    public long? OverlayGeneration { get; private set; }

    public void Start() => IsRunning = true;

    public void Stop() => IsRunning = false;

    public void SetRegionSelectionEnabled(bool enabled) => RegionSelectionEnabled = enabled;

    public void SetShortcutTarget(long window) => ShortcutTarget = window;

    public void SetOverlayBounds(long generation, int left, int top, int width, int height, uint dpi, bool anchoredBelow) =>
        OverlayGeneration = generation;

    public void ClearOverlay() => OverlayGeneration = null;

    public void RaiseTriggered(TriggerEventArgs args)
    {
        if (IsRunning) Triggered?.Invoke(this, args);
    }

    public void RaiseRegionTriggered(TriggerEventArgs args)
    {
        if (IsRunning) RegionTriggered?.Invoke(this, args);
    }

    public void RaiseRegionSelection(RegionSelectionEventArgs args)
    {
        if (IsRunning && RegionSelectionEnabled) RegionSelectionRequested?.Invoke(this, args);
    }

    public void RaiseOverlayInteraction(OverlayInteractionEventArgs args)
    {
        if (IsRunning && OverlayGeneration == args.Generation) OverlayInteractionRequested?.Invoke(this, args);
    }
}

public sealed class NativePlatformService
{
    /// <summary>The monitor that was created last, for callers of the stand-in that raise its events.</summary>
    public static InputMonitor? LastMonitor { get; private set; }

    public InputMonitor CreateInputMonitorForShortcuts(ShortcutKind kind, uint scanCode, uint modifiers,
        ShortcutKind regionKind, uint regionScanCode, uint regionModifiers) =>
        LastMonitor = new InputMonitor(kind, scanCode, modifiers, regionKind, regionScanCode, regionModifiers);

    public IAsyncOperation<CaptureResult> CaptureAsync(CaptureRequest request) =>
        AsyncInfo.Run(cancellationToken => Task.Run(() => Capture(request), cancellationToken));

    /// <summary>Draws the requested area as a gradient that depends on the pointer position, and encodes it as PNG.</summary>
    private static CaptureResult Capture(CaptureRequest request)
    {
        if (request.Width <= 0 || request.Height <= 0 || request.Width > 8192 || request.Height > 8192)
        {
            return new CaptureResult { Error = CaptureError.InvalidGeometry };
        }
        var started = Stopwatch.GetTimestamp();
        var pixels = new byte[request.Height * (1 + request.Width * 3)];
        for (var y = 0; y < request.Height; y++)
        {
            var row = y * (1 + request.Width * 3);
            for (var x = 0; x < request.Width; x++)
            {
                pixels[row + 1 + x * 3] = (byte)(request.PointerX + x);
                pixels[row + 2 + x * 3] = (byte)(request.PointerY + y);
                pixels[row + 3 + x * 3] = 128;
            }
        }
        var drawn = Stopwatch.GetTimestamp();
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, request.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), request.Height);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(png, "IHDR"u8, header);
        using (var compressed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true)) zlib.Write(pixels);
            WriteChunk(png, "IDAT"u8, compressed.ToArray());
        }
        WriteChunk(png, "IEND"u8, []);
        var result = new CaptureResult
        {
            Width = request.Width,
            Height = request.Height,
            HotspotX = request.Width / 2,
            HotspotY = request.Height / 2,
            CaptureUs = (long)Stopwatch.GetElapsedTime(started, drawn).TotalMicroseconds,
            EncodeUs = (long)Stopwatch.GetElapsedTime(drawn).TotalMicroseconds
        };
        result.SetPng(png.ToArray());
        return result;
    }

    private static void WriteChunk(Stream png, ReadOnlySpan<byte> type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        png.Write(type);
        png.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(length, Crc(type, data));
        png.Write(length);
    }

    private static uint Crc(ReadOnlySpan<byte> type, byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in type) crc = Step(crc, b);
        foreach (var b in data) crc = Step(crc, b);
        return crc ^ 0xFFFFFFFFu;

        static uint Step(uint crc, byte value)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }
}
