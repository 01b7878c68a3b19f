namespace QuavoLio.Core.InputTranslate;

/// <summary>
/// The stream ended without a terminal event.
/// </summary>
public sealed class InputTranslationStreamInterruptedException()
    : Exception("The Input translation stream ended without a terminal event.");
