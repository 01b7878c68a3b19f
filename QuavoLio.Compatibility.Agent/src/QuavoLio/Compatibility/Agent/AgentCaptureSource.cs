using System.Runtime.InteropServices;
using QuavoLio.Native;

namespace QuavoLio.Compatibility.Agent;

/// <summary>One-trigger interactive capture wrapper around the native platform service.</summary>
internal sealed class AgentCaptureSource : IAgentCaptureSource
{
    private readonly NativePlatformService service;

    public AgentCaptureSource() => service = new NativePlatformService();

    /// <summary>Runs capture, then copies PNG bytes out of the owning WinRT buffer and releases it once.</summary>
    /// <remarks>Any success with unusable or oversized PNG is emitted as failed to avoid queueing max+1 bytes.</remarks>
    public async ValueTask<AgentCaptureOutcome> CaptureAsync(Platform.PhysicalTriggerSnapshot trigger,
        CancellationToken cancellationToken)
    {
        if (trigger.Disposition != Platform.ForegroundDisposition.ElevatedEligible)
            return new(null, Protocol.RuntimeFailureCategory.UnsupportedForeground);

        CaptureRequest request = new(trigger.PointerX, trigger.PointerY, false, false);
        CaptureResult result = await service.CaptureAsync(request).AsTask(cancellationToken).ConfigureAwait(false);
        try
        {
            if (result.Error is not CaptureError.Succeeded)
                return new(null, MapFailure(result.Error, result.NativeCode));

            Protocol.RuntimeCaptureProvider? provider = MapProvider(result.Provider);
            ushort? rotation = MapRotation(result.Rotation);
            byte[] png = ReadBytes(result.PngBytes);
            if (provider is null || rotation is null || png.Length == 0 || png.Length > Protocol.RuntimeProtocol.MaximumCaptureBytes)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(png);
                return new(null, rotation is null || provider is null
                    ? Protocol.RuntimeFailureCategory.InvalidFrame
                    : Protocol.RuntimeFailureCategory.OutputTooLarge);
            }

            return new AgentCaptureOutcome(new AgentCaptureSnapshot(png, result.Width, result.Height,
                result.HotspotX, result.HotspotY, result.Dpi, provider.Value, rotation.Value,
                result.CaptureUs, result.NormalizeUs, result.EncodeUs), Protocol.RuntimeFailureCategory.System);
        }
        finally { result.ClearPngBytes(); }
    }

    /// <summary>Copies the native stream into fresh managed storage.</summary>
    private static byte[] ReadBytes(Windows.Storage.Streams.IBuffer buffer)
    {
        if (buffer.Length == 0) return Array.Empty<byte>();
        using Windows.Storage.Streams.DataReader reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer);
        byte[] bytes = new byte[(int)buffer.Length];
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>Maps only the three protocol-backed capture providers.</summary>
    private static Protocol.RuntimeCaptureProvider? MapProvider(string provider) => provider switch
    {
        "dxgi" => Protocol.RuntimeCaptureProvider.Dxgi,
        "gdi" => Protocol.RuntimeCaptureProvider.Gdi,
        "wgc" => Protocol.RuntimeCaptureProvider.Wgc,
        _ => null
    };

    /// <summary>Maps native DXGI rotation values where 1 is identity and 2..4 are clockwise quadrants.</summary>
    internal static ushort? MapRotation(uint rotation) => rotation switch
    {
        0 or 1 => 0, 2 => 90, 3 => 180, 4 => 270, _ => null
    };

    /// <summary>Sanitises native categories into the protocol's small, fixed taxonomy.</summary>
    private static Protocol.RuntimeFailureCategory MapFailure(CaptureError error, int nativeCode) => error switch
    {
        CaptureError.ProviderUnavailable or CaptureError.CaptureNotAvailable => Protocol.RuntimeFailureCategory.CaptureUnavailable,
        CaptureError.SystemError when nativeCode == 5 => Protocol.RuntimeFailureCategory.CaptureDenied,
        CaptureError.InvalidGeometry => Protocol.RuntimeFailureCategory.InvalidGeometry,
        CaptureError.OutputTooLarge or CaptureError.PngTooLarge => Protocol.RuntimeFailureCategory.OutputTooLarge,
        CaptureError.InvalidFrame => Protocol.RuntimeFailureCategory.InvalidFrame,
        CaptureError.EncodeFailed => Protocol.RuntimeFailureCategory.EncodeFailed,
        _ => Protocol.RuntimeFailureCategory.System
    };
}
