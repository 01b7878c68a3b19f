/*
 * Defines four small immutable payload values, each built the same way: a constructor copies its
 * arguments into init-only properties, and a Deconstruct returns them in constructor order. As
 * record structs they compare by value across every property, so two payloads with equal fields
 * are equal and hash alike.
 */
namespace QuavoLio.Compatibility.Protocol;

public readonly record struct RuntimeRegionGesture
{
    /// <summary>
    /// Nothing ties the start and current coordinates together. They are stored as given, so a
    /// current point that lies left of or above the start point is kept unchanged.
    /// </summary>
    public RuntimeRegionGesture(
        RuntimeRegionPhase Phase,
        int StartX,
        int StartY,
        int CurrentX,
        int CurrentY,
        ulong TimestampMs)
    {
        this.Phase = Phase;
        this.StartX = StartX;
        this.StartY = StartY;
        this.CurrentX = CurrentX;
        this.CurrentY = CurrentY;
        this.TimestampMs = TimestampMs;
    }

    public RuntimeRegionPhase Phase { get; init; }

    public int StartX { get; init; }

    public int StartY { get; init; }

    public int CurrentX { get; init; }

    public int CurrentY { get; init; }

    public ulong TimestampMs { get; init; }

    public void Deconstruct(
        out RuntimeRegionPhase Phase,
        out int StartX,
        out int StartY,
        out int CurrentX,
        out int CurrentY,
        out ulong TimestampMs)
    {
        Phase = this.Phase;
        StartX = this.StartX;
        StartY = this.StartY;
        CurrentX = this.CurrentX;
        CurrentY = this.CurrentY;
        TimestampMs = this.TimestampMs;
    }
}

public readonly record struct RuntimeCopyRequest
{
    /// <summary>
    /// Neither value is validated, so a zero or negative TargetHwnd, or a zero TargetPid, is stored
    /// as passed.
    /// </summary>
    public RuntimeCopyRequest(long TargetHwnd, uint TargetPid)
    {
        this.TargetHwnd = TargetHwnd;
        this.TargetPid = TargetPid;
    }

    public long TargetHwnd { get; init; }

    public uint TargetPid { get; init; }

    public void Deconstruct(out long TargetHwnd, out uint TargetPid)
    {
        TargetHwnd = this.TargetHwnd;
        TargetPid = this.TargetPid;
    }
}

public readonly record struct RuntimeOverlayState
{
    /// <summary>
    /// VisualGeneration is an ordinary property, so it takes part in equality. Two states with
    /// identical geometry but different generations therefore compare unequal.
    /// </summary>
    public RuntimeOverlayState(
        long VisualGeneration,
        int Left,
        int Top,
        int Width,
        int Height,
        uint Dpi,
        bool AnchoredBelow)
    {
        this.VisualGeneration = VisualGeneration;
        this.Left = Left;
        this.Top = Top;
        this.Width = Width;
        this.Height = Height;
        this.Dpi = Dpi;
        this.AnchoredBelow = AnchoredBelow;
    }

    public long VisualGeneration { get; init; }

    public int Left { get; init; }

    public int Top { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public uint Dpi { get; init; }

    public bool AnchoredBelow { get; init; }

    public void Deconstruct(
        out long VisualGeneration,
        out int Left,
        out int Top,
        out int Width,
        out int Height,
        out uint Dpi,
        out bool AnchoredBelow)
    {
        VisualGeneration = this.VisualGeneration;
        Left = this.Left;
        Top = this.Top;
        Width = this.Width;
        Height = this.Height;
        Dpi = this.Dpi;
        AnchoredBelow = this.AnchoredBelow;
    }
}

public readonly record struct RuntimeFieldDelta
{
    /// <summary>
    /// The constructor does not check Delta, and a default instance holds null there, so code that
    /// reads it must allow for a null string.
    /// </summary>
    public RuntimeFieldDelta(RuntimeTextField Field, string Delta)
    {
        this.Field = Field;
        this.Delta = Delta;
    }

    public RuntimeTextField Field { get; init; }

    public string Delta { get; init; }

    public void Deconstruct(out RuntimeTextField Field, out string Delta)
    {
        Field = this.Field;
        Delta = this.Delta;
    }
}
