/*
 * Immutable announcement text paired with a status and a generation number.
 */
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Presentation;

public sealed record OverlayAnnouncement(
    long Generation,
    LookupPresentationStatus Status,
    string Text);
