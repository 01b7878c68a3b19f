/*
 * Three enums label a diagnostic sample: the stage it was taken at, its outcome there, and the
 * result of reading text.
 */
namespace QuavoLio.Core.Diagnostics;

public enum SelectCopyDiagnosticStage
{
    HotkeyReceived,
    HotkeySuppressed,
    AgentPostCompleted,
    LocalPostCompleted,
    TransactionCompleted
}

public enum SelectCopyDiagnosticOutcome
{
    None,
    Succeeded,
    Failed,
    Cancelled,
    InvalidTarget,
    EventAccessDenied,
    EventConstructionFailed,
    NoStableText,
    PayloadTooLarge
}

public enum SelectCopyDiagnosticReadOutcome
{
    /// <summary>
    /// NotAttempted is 0, so it is the value of an unset field.
    /// </summary>
    NotAttempted,
    Accepted,
    NoNewGeneration,
    NilString,
    BlankString,
    UnstableGeneration,
    AcceptanceWindowExpired,
    ReadFailed
}
