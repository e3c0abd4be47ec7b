using System.IO.Compression;

using Valnovik.Common;

namespace LanbeLia;

/// <summary>
/// Locates the bundled runtime (web assets and python). It uses the folder
/// beside the exe when present, otherwise unpacks the embedded payload once.
/// </summary>
static class Runtime
{
  public static readonly AppPaths Paths = AppPaths.ForCurrentUser(Program.Product);

  static string? _root;

  public static string Root => _root ??= FindRoot();

  public static string Web => Path.Combine(Root, "web");

  public static string Python => Path.Combine(Root, "python", "python.exe");

  private static string FindRoot()
  {
    // 1. Alongside the exe - a folder-extracted build keeps running in place.
    string app = AppContext.BaseDirectory;

    if (
      Directory.Exists(Path.Combine(app, "web"))
      && File.Exists(Path.Combine(app, "python", "python.exe"))
    )
    {
      return app;
    }

    // 2. The single-file build: unpack once into a version-stamped folder,
    //    then reuse it.
    string dir = Path.Combine(Paths.LocalDataDir, "run-" + Program.Product.Version);
    string stamp = Path.Combine(dir, "unpacked.txt");

    // The folder name carries the version, so a new build never reuses an older build's unpacked
    // files.
    if (File.Exists(stamp))
    {
      return dir;
    }

    using Stream? zip = typeof(Runtime).Assembly.GetManifestResourceStream("payload.zip");

    // With no embedded payload, falls back to the exe folder even though the runtime files were
    // not found there.
    if (zip is null)
    {
      return app;
    }

    // Clears leftovers from a partial unpack before extracting again.
    if (Directory.Exists(dir))
    {
      FileOps.DeleteFolder(dir);
    }

    Directory.CreateDirectory(dir);

    using(var archive = new ZipArchive(zip, ZipArchiveMode.Read))
    {
      foreach (ZipArchiveEntry entry in archive.Entries)
      {
        string rel = entry.FullName.Replace('/', '\\');

        // Entries with unsafe paths, and directory entries ending in a separator, are skipped;
        // folders are created from each file's own path.
        if (PayloadInstaller.IsSafeRelativePath(rel) && !rel.EndsWith('\\'))
        {
          string dest = PayloadInstaller.ResolveInside(dir, rel);
          Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
          entry.ExtractToFile(dest, overwrite: true);
        }
      }
    }

    // The stamp is written only after every entry is extracted, so an interrupted unpack leaves no
    // stamp and the folder is wiped and redone on the next start.
    File.WriteAllText(stamp, Program.Product.Version);
    return dir;
  }

  // A per-process work folder, so concurrent instances do not collide.
  public static readonly string Work = MakeWork();

  static string MakeWork()
  {
    string parent = Path.Combine(Paths.LocalDataDir, "work");
    Directory.CreateDirectory(parent);

    try
    {
      foreach (string stale in Directory.GetDirectories(parent))
      {
        // A work folder is removed only when untouched for more than a day, leaving folders of
        // other running instances alone.
        if (Directory.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddDays(-1))
        {
          FileOps.DeleteFolder(stale);
        }
      }
    }
    catch (Exception e)
      when (e is IOException or UnauthorizedAccessException)
    {
    }

    // The process id keeps two instances started within the same second apart.
    string dir = Path.Combine(
      parent,
      DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Environment.ProcessId
    );

    Directory.CreateDirectory(dir);
    return dir;
  }

  public static void CleanWork()
  {
    try
    {
      FileOps.DeleteFolder(Work);
    }
    catch (Exception e)
      when (e is IOException or UnauthorizedAccessException)
    {
    }
  }
}
