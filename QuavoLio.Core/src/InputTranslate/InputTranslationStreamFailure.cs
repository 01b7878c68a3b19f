/*
 * Holds a stream error's sequence, code, message and retry flag.
 */
namespace QuavoLio.Core.InputTranslate;

public sealed record InputTranslationStreamFailure(
    int Seq,
    string Code,
    string Message,
    bool Retryable);
