namespace Valnovik.Common;

/// <summary>Path rules for unpacking a payload: relative paths are separated by '\'.</summary>
public static class PayloadInstaller
{
    /// <summary>False for an empty, rooted or drive-qualified path, or one holding a ".." part.</summary>
    public static bool IsSafeRelativePath(string rel) =>
        rel.Length > 0
        && rel[0] is not ('\\' or '/')
        && !(rel.Length > 1 && rel[1] == ':')
        && !Path.IsPathRooted(rel)
        && !rel.Split('\\', '/').Contains("..");

    /// <summary>The full path of rel inside dir; throws where it would land outside dir.</summary>
    public static string ResolveInside(string dir, string rel)
    {
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The path " + rel + " leads outside " + dir + ".");
        }
        return full;
    }
}
