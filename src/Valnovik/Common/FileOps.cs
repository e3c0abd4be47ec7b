namespace Valnovik.Common;

/// <summary>File system chores.</summary>
public static class FileOps
{
    /// <summary>Deletes a folder and all in it.</summary>
    public static void DeleteFolder(string path) => Directory.Delete(path, recursive: true);
}
