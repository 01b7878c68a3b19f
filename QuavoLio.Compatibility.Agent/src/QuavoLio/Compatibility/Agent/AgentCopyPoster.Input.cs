using QuavoLio.Lookup.Contracts.Input;

namespace QuavoLio.Compatibility.Agent;

internal sealed partial class AgentCopyPoster
{
    /// <summary>One key event, marked as this product's own synthetic input.</summary>
    private static Input Keyboard(ushort virtualKey, uint flags) => new()
    {
        Type = InputKeyboard,
        KeyboardInput = new KeyboardInput { VirtualKey = virtualKey, Flags = flags, ExtraInfo = SyntheticInputOrigin.Copy }
    };
}
