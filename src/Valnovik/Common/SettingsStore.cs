using System.Text.Json;

namespace Valnovik.Common;

/// <summary>Settings of type T kept as JSON in the product's settings folder.</summary>
public sealed class SettingsStore<T> where T : new()
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _file;

    private SettingsStore(string file)
    {
        _file = file;
    }

    /// <summary>The store of the product's settings file.</summary>
    public static SettingsStore<T> For(ProductInfo product) =>
        new(Path.Combine(AppPaths.ForCurrentUser(product).SettingsDir, "settings.json"));

    /// <summary>The saved settings; new ones where the file is missing or unreadable.</summary>
    public T Load()
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(_file), Options) ?? new T();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new T();
        }
    }

    public void Save(T settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(settings, Options));
    }
}
