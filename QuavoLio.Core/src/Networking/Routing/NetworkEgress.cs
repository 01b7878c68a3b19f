namespace QuavoLio.Core.Networking.Routing;

/// <summary>Observed host egress from an authenticated STUN transaction; never proof of a specific HTTP socket.</summary>
public sealed record NetworkEgress(string PrimaryInterface, string PhysicalInterface);
