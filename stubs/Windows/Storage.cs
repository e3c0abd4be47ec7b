// Stand-in for WinRT's Windows.Storage, which exists only on Windows: files are opened as streams.
namespace Windows.Storage;

public enum FileAccessMode
{
    Read,
}

/// <summary>A file by its path.</summary>
public sealed class StorageFile
{
    private readonly string _path;

    private StorageFile(string path) => _path = path;

    /// <summary>Throws FileNotFoundException where the file is missing.</summary>
    public static Task<StorageFile> GetFileFromPathAsync(string path) =>
        File.Exists(path) ? Task.FromResult(new StorageFile(path)) : throw new FileNotFoundException("The file was not found.", path);

    public Task<Stream> OpenAsync(FileAccessMode mode) => Task.FromResult<Stream>(File.OpenRead(_path));
}
