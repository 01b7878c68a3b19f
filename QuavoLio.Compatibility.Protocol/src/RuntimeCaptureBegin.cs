/*
 * Holds thirteen values as an immutable value type. The constructor copies each argument into the
 * init-only property of the same name, and Deconstruct returns them in the same order. Because
 * this is a record struct, equality and hashing compare all thirteen properties. A with expression
 * yields a changed copy and leaves the original as it was.
 */
namespace QuavoLio.Compatibility.Protocol;

public readonly record struct RuntimeCaptureBegin
{
    /// <summary>
    /// PointerX and PointerY are optional and default to 0, so a value built without them equals
    /// one built with explicit zeros. No argument is range-checked, so negative sizes or lengths
    /// are stored unchanged.
    /// </summary>
    public RuntimeCaptureBegin(
        int TotalLength,
        int Width,
        int Height,
        int HotspotX,
        int HotspotY,
        uint Dpi,
        RuntimeCaptureProvider Provider,
        ushort Rotation,
        long CaptureMicroseconds,
        long NormalizeMicroseconds,
        long EncodeMicroseconds,
        int PointerX = 0,
        int PointerY = 0)
    {
        this.TotalLength = TotalLength;
        this.Width = Width;
        this.Height = Height;
        this.HotspotX = HotspotX;
        this.HotspotY = HotspotY;
        this.Dpi = Dpi;
        this.Provider = Provider;
        this.Rotation = Rotation;
        this.CaptureMicroseconds = CaptureMicroseconds;
        this.NormalizeMicroseconds = NormalizeMicroseconds;
        this.EncodeMicroseconds = EncodeMicroseconds;
        this.PointerX = PointerX;
        this.PointerY = PointerY;
    }

    public int TotalLength { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int HotspotX { get; init; }

    public int HotspotY { get; init; }

    public uint Dpi { get; init; }

    public RuntimeCaptureProvider Provider { get; init; }

    public ushort Rotation { get; init; }

    public long CaptureMicroseconds { get; init; }

    public long NormalizeMicroseconds { get; init; }

    public long EncodeMicroseconds { get; init; }

    public int PointerX { get; init; }

    public int PointerY { get; init; }

    /// <summary>
    /// The outputs follow the constructor's parameter order. A positional deconstruction therefore
    /// needs all thirteen targets, including the pointer pair that the constructor lets callers
    /// leave out.
    /// </summary>
    public void Deconstruct(
        out int TotalLength,
        out int Width,
        out int Height,
        out int HotspotX,
        out int HotspotY,
        out uint Dpi,
        out RuntimeCaptureProvider Provider,
        out ushort Rotation,
        out long CaptureMicroseconds,
        out long NormalizeMicroseconds,
        out long EncodeMicroseconds,
        out int PointerX,
        out int PointerY)
    {
        TotalLength = this.TotalLength;
        Width = this.Width;
        Height = this.Height;
        HotspotX = this.HotspotX;
        HotspotY = this.HotspotY;
        Dpi = this.Dpi;
        Provider = this.Provider;
        Rotation = this.Rotation;
        CaptureMicroseconds = this.CaptureMicroseconds;
        NormalizeMicroseconds = this.NormalizeMicroseconds;
        EncodeMicroseconds = this.EncodeMicroseconds;
        PointerX = this.PointerX;
        PointerY = this.PointerY;
    }
}
