/*
 * Tests the window shell and the payload path rules. In-process tests cover the title and default
 * size, waiting on close, restoring a saved size above a minimum, serving web files without
 * leaving their folder, opening links outside the window, and a WebView2 data folder that cannot
 * be created. One test copies only the program's binaries to a new folder and runs it under mono
 * with its own XDG folders. That run checks that the payload is unpacked once and that stale work
 * folders are cleared. PayloadInstallerTests checks which payload paths are accepted and how they
 * resolve.
 */
using System.Diagnostics;
using Valnovik.Common;

namespace LanbeLia.Tests;

/// <summary>The window: start, close, files served, the runtime folder, links and a missing WebView2.</summary>
public class ShellTests
{
    [Fact]
    public void StartShowsThePageAtTheDefaultSize()
    {
        // A saved size of 0 by 0 falls back to the default of 1320 by 860.
        Ui.SaveSize(0, 0);
        MainForm form = Ui.Open();
        Assert.Equal("LanbeLia Editor", form.Text);
        Assert.Equal(new Size(1320, 860), form.ClientSize);
        // The window's text fills in only after the page loads, so messages are pumped until the
        // title appears.
        Assert.True(Ui.Until(() => Ui.View(form).Text.Contains("<title>LanbeLia Editor</title>")));
        Ui.Close(form);
    }

    [Fact]
    public void CloseEndsUnansweredAndTheNextStartRestoresTheSize()
    {
        MainForm form = Ui.Open();
        form.ClientSize = new Size(1000, 700);
        var core = Ui.Core(form);
        var watch = Stopwatch.StartNew();
        // The page never answers close, so the window waits about 2.4 to 4 seconds before ending
        // and then removes the work folder.
        Ui.Close(form);
        Assert.InRange(watch.Elapsed.TotalSeconds, 2.4, 4);
        Assert.Contains("{\"type\":\"close\"}", core.PostedMessages);
        Assert.False(Directory.Exists(Runtime.Work));

        form = Ui.Open();
        // The size set before closing was saved and is restored.
        Assert.Equal(new Size(1000, 700), form.ClientSize);
        Ui.Close(form);
    }

    [Fact]
    public void SavedSizesUnder800By560AreIgnored()
    {
        // Each side is checked on its own: a width of 799 falls back to 1320 while the height of
        // 700 is kept.
        Ui.SaveSize(799, 700);
        MainForm form = Ui.Open();
        Assert.Equal(new Size(1320, 700), form.ClientSize);
        Ui.Close(form);
        // A height of 559 falls back to 860 while the width of 900 is kept.
        Ui.SaveSize(900, 559);
        form = Ui.Open();
        Assert.Equal(new Size(900, 860), form.ClientSize);
        Ui.Close(form);
    }

    [Fact]
    public void ServesWebFilesAndNothingOutside()
    {
        MainForm form = Ui.Open();
        var page = Ui.Fetch(form, "GET", "index.html");
        Assert.Equal(200, page.StatusCode);
        Assert.Contains("Content-Type: text/html", page.Headers);
        Assert.Equal(404, Ui.Fetch(form, "GET", "missing.js").StatusCode);
        File.WriteAllText(Path.Combine(Runtime.Root, "secret.txt"), "secret");
        // secret.txt sits one level above the served files, which is where both encoded parent
        // paths would lead once decoded.
        Assert.Equal(404, Ui.Fetch(form, "GET", "%2E%2E/secret.txt").StatusCode);
        Assert.Equal(404, Ui.Fetch(form, "GET", "..%5Csecret.txt").StatusCode);
        Ui.Close(form);
    }

    [Fact]
    public void LinksGoToTheDefaultBrowserOrANote()
    {
        MainForm form = Ui.Open();
        // Ui.Browser puts a program named after the link on PATH; the navigation is handed to it,
        // and the page stays loaded.
        Ui.Browser("https://example.org/page");
        Ui.Core(form).Navigate("https://example.org/page");
        Assert.True(Ui.Opens("example.org/page"));
        Assert.Contains("<title>LanbeLia Editor</title>", Ui.View(form).Text);

        // No program exists for this link, so opening it fails and a note is shown instead.
        var notes = Ui.Notes(() => Ui.Core(form).Navigate("https://example.org/none"));
        Assert.Contains("The link could not be opened", notes.Single());
        Ui.Close(form);
    }

    [Fact]
    public void AWebView2DataFolderThatCannotBeMadeShowsANoteAndEnds()
    {
        string data = Path.Combine(Runtime.Paths.LocalDataDir, "WebView2");
        if (Directory.Exists(data))
        {
            FileOps.DeleteFolder(data);
        }
        // A plain file in place of the WebView2 data folder makes creating that folder fail.
        File.WriteAllText(data, "");
        try
        {
            var form = new MainForm(null!);
            // Messages are pumped until the form has disposed itself, and each note shown along
            // the way is collected.
            var notes = Ui.Notes(form.Show, () => form.IsDisposed);
            Assert.Contains("LanbeLia Editor needs Microsoft Edge WebView2", notes.Single());
        }
        finally
        {
            // The file is removed so that later tests can create the folder.
            File.Delete(data);
        }
    }

    [Fact]
    public void CopiedAloneItUnpacksThePayloadOnceAndClearsStaleWork()
    {
        string dir = Path.Combine(Ui.Home, "alone");
        Directory.CreateDirectory(dir);
        // Only the DLLs and the exe are copied, so the web and python files must come from the
        // unpacked payload.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("LanbeLia.exe")))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        }
        string data = Path.Combine(Ui.Home, "alone-data", "LanbeLiaEditor");
        string stamp = Path.Combine(data, "run-1.3.4", "unpacked.txt");
        string work = Path.Combine(data, "work");

        Start(dir, () => File.Exists(stamp));
        Assert.True(File.Exists(Path.Combine(data, "run-1.3.4", "web", "index.html")));
        Assert.True(File.Exists(Path.Combine(data, "run-1.3.4", "python", "raldalix", "server.py")));
        DateTime unpacked = File.GetLastWriteTimeUtc(stamp);
        string stale = Path.Combine(work, "stale");
        Directory.CreateDirectory(stale);
        Directory.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
        // The folder count is taken with the stale folder present; the second run must remove that
        // folder and end with the same count.
        int folders = Directory.GetDirectories(work).Length;

        Start(dir, () => !Directory.Exists(stale));
        // An unchanged stamp time shows the payload was not unpacked a second time.
        Assert.Equal(unpacked, File.GetLastWriteTimeUtc(stamp));
        Assert.Equal(folders, Directory.GetDirectories(work).Length);
    }

    /// <summary>Runs the copied program in its own home until the condition holds, then ends it.</summary>
    private static void Start(string dir, Func<bool> until)
    {
        // Shell execute is off so that the XDG variables can be set for the child process alone.
        var psi = new ProcessStartInfo("mono", Path.Combine(dir, "LanbeLia.exe")) { UseShellExecute = false };
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Ui.Home, "alone-data");
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Ui.Home, "alone-config");
        using Process p = Process.Start(psi)!;
        try
        {
            Assert.True(Ui.Until(until, 30));
            // After the condition holds, the program must still be running half a second later.
            Thread.Sleep(500);
            Assert.False(p.HasExited);
        }
        finally
        {
            // The process is killed in finally so that a failed assertion does not leave it
            // running.
            p.Kill();
        }
    }
}

/// <summary>The rules of paths inside a payload.</summary>
public class PayloadInstallerTests
{
    /// <summary>
    /// Payload paths use backslashes and must be relative: empty paths, rooted paths, drive letters
    /// (even without a separator) and paths that climb out with .. are rejected.
    /// </summary>
    [Theory]
    [InlineData("web\\index.html", true)]
    [InlineData("", false)]
    [InlineData("\\web\\index.html", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:\\web\\index.html", false)]
    [InlineData("c:web", false)]
    [InlineData("web\\..\\..\\secret", false)]
    [InlineData("..", false)]
    public void SafeRelativePaths(string rel, bool safe) => Assert.Equal(safe, PayloadInstaller.IsSafeRelativePath(rel));

    [Fact]
    public void ResolveInsideUsesThePlatformSeparatorAndStaysInside()
    {
        string dir = Path.Combine(Path.GetTempPath(), "payload");
        // Backslashes become the platform separator through Path.Combine, and a path that leaves
        // the folder throws InvalidDataException.
        Assert.Equal(Path.Combine(dir, "web", "index.html"), PayloadInstaller.ResolveInside(dir, "web\\index.html"));
        Assert.Throws<InvalidDataException>(() => PayloadInstaller.ResolveInside(dir, "..\\outside"));
    }
}
