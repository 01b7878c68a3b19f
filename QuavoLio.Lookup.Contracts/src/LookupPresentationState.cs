/*
 * An immutable snapshot of what the lookup card shows. Optional members default to a plain lookup
 * with no paragraph translation and no card size override.
 */
namespace QuavoLio.Lookup.Contracts;

public sealed record LookupPresentationState(
    Guid Generation,
    long VisualGeneration,
    LookupPresentationStatus Status,
    LookupPresentationFields Fields,
    PresentationFailure Failure,
    PresentationPronunciationState Pronunciation,
    PresentationCaptureGeometry Geometry,
    PresentationContentKind ContentKind = PresentationContentKind.Lookup,
    ParagraphTranslationPresentation? Paragraph = null,
    double ContentWidthDip = 0,
    PresentationCardSizeKind? CardSizeKind = null,
    bool PreserveCardSize = false)
{
    public Guid LookupId { get; init; }
}
