/*
 * Immutable prompt pairing a headword with an optional source sentence.
 */
namespace QuavoLio.Core.Learning;

public sealed record ReviewPrompt(string Headword, string? SourceSentence);
