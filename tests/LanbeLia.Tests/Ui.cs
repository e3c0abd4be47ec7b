using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanbeLia.Tests;

/// <summary>
/// Drives the program's window on the test thread, with the user's folders in a temporary home,
/// and acts as the page through the WebView2 stand-in.
/// </summary>
internal static class Ui
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "lanbelia-tests-" + Process.GetCurrentProcess().Id);

    /// <summary>The file that the test's own default browser writes the links it opens to.</summary>
    public static readonly string Opened = Path.Combine(Home, "opened.txt");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Lets the shell open the link: Mono's shell runs a program found on PATH under the link's own
    /// name before it asks xdg-open (which fails here), so such a program stands for the browser.
    /// </summary>
    public static void Browser(string link)
    {
        string program = Path.Combine(Home, "bin", link);
        Directory.CreateDirectory(Path.GetDirectoryName(program)!);
        File.WriteAllText(program, "#!/bin/sh\necho \"$0\" >> '" + Opened + "'\n");
        Process.Start("chmod", "+x '" + program + "'")!.WaitForExit();
    }

    public static bool Opens(string link) => Until(() => File.Exists(Opened) && File.ReadAllText(Opened).Contains(link));

    /// <summary>Pumps the window's messages until the condition holds; false after the deadline.</summary>
    public static bool Until(Func<bool> condition, double seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static T Wait<T>(Task<T> task)
    {
        Assert.True(Until(() => task.IsCompleted, 60), "timed out");
        return task.Result;
    }

    /// <summary>Saves a window size, as a closed window does.</summary>
    public static void SaveSize(int width, int height)
    {
        AppSettings settings = Program.Settings.Load();
        settings.Width = width;
        settings.Height = height;
        Program.Settings.Save(settings);
    }

    /// <summary>Opens the main window, as Program does, with the program's work folder in place.</summary>
    public static MainForm Open(string? file = null)
    {
        Directory.CreateDirectory(Runtime.Work);
        var form = new MainForm(file!);
        form.Show();
        Assert.True(Until(() => Core(form) != null));
        return form;
    }

    public static CoreWebView2 Core(MainForm form) => View(form).CoreWebView2!;

    public static WebView2 View(MainForm form) => form.Controls.OfType<WebView2>().Single();

    /// <summary>Closes the window and waits until it is gone.</summary>
    public static void Close(MainForm form)
    {
        form.Close();
        Assert.True(Until(() => form.IsDisposed, 10));
    }

    public static CoreWebView2WebResourceResponse Fetch(MainForm form, string method, string path, string? body = null) =>
        Wait(Core(form).FetchAsync(method, "https://app.lanbelia/" + path, body))!;

    public static string Text(CoreWebView2WebResourceResponse response) => new StreamReader(response.Content).ReadToEnd();

    /// <summary>The page's call of /api/name; the JSON answer.</summary>
    public static JsonNode? Call(MainForm form, string name, string body)
    {
        var response = Fetch(form, "POST", "api/" + name, body);
        Assert.Equal(200, response.StatusCode);
        return JsonNode.Parse(Text(response));
    }

    /// <summary>Runs the action and pumps until the condition holds, dismissing every note shown; their texts.</summary>
    public static List<string> Notes(Action act, Func<bool>? until = null)
    {
        var texts = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form note in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                texts.Add((string)note.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(note));
                note.Close();
            }
        };
        timer.Start();
        act();
        Assert.True(Until(until ?? (() => texts.Count > 0)));
        return texts;
    }
}
