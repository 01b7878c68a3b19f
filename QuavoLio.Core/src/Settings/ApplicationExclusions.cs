/*
 * Rejection reasons, edit kinds and edit statuses for the application exclusion list.
 */
namespace QuavoLio.Core.Settings;

public enum ApplicationRejectionReason
{
    InvalidExecutable,
    UnavailableFile
}

public enum ApplicationEditKind
{
    Add,
    Remove,
    Reset
}

public enum ApplicationEditStatus
{
    Saved,
    Failed,
    Cancelled,
    NoChanges
}
