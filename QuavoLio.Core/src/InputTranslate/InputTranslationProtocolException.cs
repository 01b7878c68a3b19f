namespace QuavoLio.Core.InputTranslate;

/// <summary>
/// The stream violated the protocol: a malformed payload, a name/type
/// disagreement or an unknown discriminator.
/// </summary>
public sealed class InputTranslationProtocolException(
    string message,
    Exception? innerException = null) : Exception(message, innerException);
