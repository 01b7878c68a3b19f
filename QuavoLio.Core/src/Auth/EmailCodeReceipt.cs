/*
 * Immutable record holding two integer durations: a cooldown and an expiry.
 */
namespace QuavoLio.Core.Auth;

public sealed record EmailCodeReceipt(int CooldownSeconds, int ExpiresInSeconds);
