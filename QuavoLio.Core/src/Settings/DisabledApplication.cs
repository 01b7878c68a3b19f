/*
 * Describes an application excluded in settings, with a key that prefers its application id over
 * its path, plus a record holding the outcome and counts of one edit to that list.
 */
using System;
using System.Text.Json;
using QuavoLio.Lookup.Contracts;

namespace QuavoLio.Core.Settings;

public sealed record DisabledApplication(
    string ExecutablePath,
    string DisplayName,
    string? ApplicationId = null)
{
    /// <summary>
    /// A null or empty id falls back to the path key.
    /// </summary>
    public string Identity => ApplicationId is { Length: > 0 }
        ? "app:" + ApplicationId
        : "path:" + ExecutablePath;

    public bool Matches(DisabledApplication other)
    {
        // Ids are compared only when both sides have one; otherwise the paths decide, ignoring
        // case.
        if (ApplicationId is { Length: > 0 } && other.ApplicationId is { Length: > 0 })
        {
            return StringComparer.OrdinalIgnoreCase.Equals(ApplicationId, other.ApplicationId);
        }

        return StringComparer.OrdinalIgnoreCase.Equals(ExecutablePath, other.ExecutablePath);
    }
}

public sealed record ApplicationEditResult(
    ApplicationEditStatus Status,
    ApplicationEditKind Kind,
    string? DisplayName = null,
    string? FocusIdentity = null,
    bool AlreadyPresent = false,
    int AddedCount = 0,
    int DuplicateCount = 0,
    int RejectedCount = 0);
