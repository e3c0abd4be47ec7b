namespace Valnovik.Common;

/// <summary>A feature shown as locked, with the group it is listed under.</summary>
public sealed record LockedFeature(string Id, string Title, string Detail, string Group = "");

/// <summary>A titled group of locked features.</summary>
public sealed record FeatureGroup(string Title, IReadOnlyList<LockedFeature> Features);
