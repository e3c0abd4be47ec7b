/*
 * Tests the window's page calls: starting with a file, quitting after close, dropping files,
 * saving settings, talking to the engine and rejecting bad calls. Most tests open a MainForm
 * through Ui.Open, send POSTs to api/name with Ui.Call and close the window again. StartFile
 * instead runs Program.Main by reflection, with a timer that waits for the window's CoreWebView2,
 * asks start and then quits so that Main returns.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace LanbeLia.Tests;

/// <summary>The page's calls: start file, close, drop, settings and the engine.</summary>
public class PageTests
{
    /// <summary>Runs Program.Main with the arguments and answers what the page's /api/start gets, then quits.</summary>
    private static JsonNode? StartFile(params string[] args)
    {
        // The timer is made before Main runs, because its Tick can fire only while a message loop
        // is pumping, which happens inside Main here.
        JsonNode? answer = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // A form is ready only once it has controls and a CoreWebView2; before that, Ui.Call
            // could not reach the page.
            MainForm? form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Controls.Count > 0 && Ui.View(f).CoreWebView2 != null);
            if (form != null)
            {
                // Stopping first keeps a later tick from calling start and quit again while the
                // window is closing.
                timer.Stop();
                answer = Ui.Call(form, "start", "{}")!["file"];
                // Quitting ends the window, so Main returns and StartFile can hand back the
                // captured answer.
                Ui.Call(form, "quit", "{}");
            }
        };
        timer.Start();
        // The work folder is created first, just as Ui.Open does for the window.
        Directory.CreateDirectory(Runtime.Work);
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });
        return answer;
    }

    [Fact]
    public void StartAnswersTheFullPathOfAnExistingPdfOnly()
    {
        string dir = Path.Combine(Ui.Home, "docs");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "a.pdf"), "%PDF");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "");
        Directory.SetCurrentDirectory(dir);
        // The arguments are tried in order: a.txt is not a PDF and missing.pdf does not exist, so
        // a.pdf is answered, resolved against the current directory to its full path.
        Assert.Equal(Path.Combine(dir, "a.pdf"), StartFile("a.txt", "missing.pdf", "a.pdf")?.GetValue<string>());
        // When no argument qualifies, the file field is null or absent.
        Assert.Null(StartFile("a.txt", "missing.pdf"));
    }

    [Fact]
    public void QuitAfterCloseEndsAtOnceWithTheEngine()
    {
        MainForm form = Ui.Open();
        var core = Ui.Core(form);
        int pid = Ui.Call(form, "engine", "{\"cmd\":\"ping\"}")!["pid"]!.GetValue<int>();
        form.Close();
        // Closing first posts a close message to the page and waits for its answer.
        Assert.Equal("{\"type\":\"close\"}", core.PostedMessages.Last());
        var watch = Stopwatch.StartNew();
        // A quit after the close must end the window in under 1.5 seconds, and the engine process
        // must exit too.
        Assert.Equal(true, Ui.Call(form, "quit", "{}")!.GetValue<bool>());
        Assert.True(Ui.Until(() => form.IsDisposed, 5));
        Assert.True(watch.Elapsed.TotalSeconds < 1.5);
        Assert.True(Ui.Until(() => !Process.GetProcesses().Any(p => p.Id == pid), 5));
    }

    [Fact]
    public void DropPostsTheFilesThatExist()
    {
        MainForm form = Ui.Open();
        var core = Ui.Core(form);
        string file = Path.Combine(Ui.Home, "dropped.pdf");
        File.WriteAllText(file, "");
        // One path exists and one does not, so only the existing file is posted.
        core.PostMessageFromPage("drop", new CoreWebView2File(file), new CoreWebView2File(file + ".missing"));
        Assert.Equal(new JsonObject { ["type"] = "dropped", ["paths"] = new JsonArray(file) }.ToJsonString(), core.PostedMessages.Single());
        // A drop with only missing files posts nothing, so one message stays.
        core.PostMessageFromPage("drop", new CoreWebView2File(file + ".missing"));
        Assert.Single(core.PostedMessages);
        Ui.Close(form);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAcrossARestartLeavingTheWindowSize()
    {
        Ui.SaveSize(1000, 700);
        MainForm form = Ui.Open();
        string value = "{\"author\":\"Ada\",\"style\":{\"font\":\"Amiri\"},\"recent\":[\"/a.pdf\"]}";
        // After the restart the loaded value is compared as text, so its key order and layout must
        // round-trip unchanged.
        Assert.Equal(true, Ui.Call(form, "settings", "{\"op\":\"save\",\"value\":" + value + "}")!.GetValue<bool>());
        Ui.Close(form);

        form = Ui.Open();
        Assert.Equal(value, Ui.Call(form, "settings", "{\"op\":\"load\"}")!.ToJsonString());
        // Saving settings must not overwrite the 1000 by 700 size stored earlier.
        Assert.Equal(new Size(1000, 700), form.ClientSize);
        Ui.Close(form);
    }

    [Fact]
    public void EnginePingsFailsAndRestartsAfterItDies()
    {
        MainForm form = Ui.Open();
        JsonNode ping = Ui.Call(form, "engine", "{\"cmd\":\"ping\",\"id\":0}")!;
        Assert.True(ping["ok"]!.GetValue<bool>());
        // The request's id of 0 is not echoed back; the answer's id is positive.
        Assert.True(ping["id"]!.GetValue<int>() > 0);
        Assert.True(File.Exists(Path.Combine(Runtime.Paths.LocalDataDir, "engine.log")));
        Assert.Equal("unsupported", Ui.Call(form, "engine", "{\"cmd\":\"edit\"}")!["code"]!.GetValue<string>());
        // The quit command ends the engine and is reported as a crash; the next ping starts a
        // process with a new pid.
        Assert.Equal("crash", Ui.Call(form, "engine", "{\"cmd\":\"quit\"}")!["code"]!.GetValue<string>());
        JsonNode restarted = Ui.Call(form, "engine", "{\"cmd\":\"ping\"}")!;
        Assert.NotEqual(ping["pid"]!.GetValue<int>(), restarted["pid"]!.GetValue<int>());

        int pid = restarted["pid"]!.GetValue<int>();
        // Killing the engine from outside also leads to a fresh process on the next ping.
        Process.GetProcessById(pid).Kill();
        Assert.True(Ui.Until(() => !Process.GetProcesses().Any(p => p.Id == pid), 5));
        Assert.NotEqual(pid, Ui.Call(form, "engine", "{\"cmd\":\"ping\"}")!["pid"]!.GetValue<int>());
        Ui.Close(form);
    }

    [Fact]
    public void UnknownCallsAndBodiesThatAreNotObjectsFail()
    {
        MainForm form = Ui.Open();
        // An unknown name, an array body and text that is not JSON all get status 200 (Ui.Call
        // checks this), with ok set to false.
        Assert.False(Ui.Call(form, "nothing", "{}")!["ok"]!.GetValue<bool>());
        Assert.False(Ui.Call(form, "start", "[1]")!["ok"]!.GetValue<bool>());
        Assert.False(Ui.Call(form, "start", "not json")!["ok"]!.GetValue<bool>());
        Ui.Close(form);
    }
}
