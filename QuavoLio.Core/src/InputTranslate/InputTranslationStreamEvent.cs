/*
 * Defines the closed set of parsed stream events. Each event carries a sequence number and reports
 * whether it ends the stream.
 */
namespace QuavoLio.Core.InputTranslate;

public abstract record InputTranslationStreamEvent(int Sequence)
{
    public abstract bool IsTerminal { get; }
}

public sealed record InputTranslationClassifiedEvent(
    int Sequence,
    InputTranslationSelectionType SelectionType) : InputTranslationStreamEvent(Sequence)
{
    public override bool IsTerminal => false;
}

public sealed record InputTranslationLanguageEvent(
    int Sequence,
    InputTranslationLanguage Language) : InputTranslationStreamEvent(Sequence)
{
    public override bool IsTerminal => false;
}

public sealed record InputTranslationFieldDeltaEvent(
    int Sequence,
    string Field,
    string Delta) : InputTranslationStreamEvent(Sequence)
{
    public override bool IsTerminal => false;
}

/// <summary>
/// Completed and error events are the only terminal kinds. Each takes its Sequence from the Seq of
/// the payload it wraps.
/// </summary>
public sealed record InputTranslationCompletedEvent(
    InputTranslationCompletion Completion) : InputTranslationStreamEvent(Completion.Seq)
{
    public override bool IsTerminal => true;
}

public sealed record InputTranslationErrorEvent(
    InputTranslationStreamFailure Failure) : InputTranslationStreamEvent(Failure.Seq)
{
    public override bool IsTerminal => true;
}
