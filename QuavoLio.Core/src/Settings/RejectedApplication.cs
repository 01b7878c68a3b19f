/*
 * Pairs an application's file name with the reason it was rejected.
 */
namespace QuavoLio.Core.Settings;

public sealed record RejectedApplication(
    string FileName,
    ApplicationRejectionReason Reason);
