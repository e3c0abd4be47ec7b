namespace Valnovik.Common;

/// <summary>A product's per-user folders: local data and roaming settings.</summary>
public sealed record AppPaths(string LocalDataDir, string SettingsDir)
{
    /// <summary>The product's folders under the current user's local and roaming application data.</summary>
    public static AppPaths ForCurrentUser(ProductInfo product) => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.FolderName),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product.FolderName));
}
