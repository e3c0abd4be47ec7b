namespace Valnovik.Common;

/// <summary>A product's identity: its display name, the folder name of its data, its id and version.</summary>
public sealed record ProductInfo(string DisplayName, string FolderName, string Id, string Version);
