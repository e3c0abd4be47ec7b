/*
 * Hosts the app page in a WebView2 that fills the window. The window size is restored from
 * settings in the constructor; Load then runs StartAsync, which warms the engine, creates a
 * WebView2 environment in local data, unpacks the web files, disables the browser features and
 * navigates. Every request to the virtual host goes to Api, and other navigations are opened in
 * the default browser. Closing is a handshake: OnClosing cancels the close and tells the page, and
 * QuitNow sets _quitting so the next Close goes through. A 2.5-second timer forces the quit if no
 * acknowledgement comes. After close, the engine is disposed and the work folder is cleaned.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Valnovik.Common;

namespace LanbeLia;

/// The single application window: a WebView2 filling the client area, with the app served from a
/// virtual host. Closing asks the page first, so unsaved changes are not lost; "initialised"
/// means CoreWebView2 is non-null.
internal sealed class MainForm : Form {
    /// <summary>
    /// Used both in the resource filter and in the navigation check, so the two always agree.
    /// </summary>
    public const string Host = "app.lanbelia";             // virtual host name
    private readonly WebView2 _view;
    private readonly Engine _engine;
    private readonly Api _api;
    /// <summary>
    /// _quitting lets the next Close pass unasked; _ack records that the page answered the current
    /// close request.
    /// </summary>
    private bool _quitting, _ack;

    public MainForm(string startFile) {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Program.Product.DisplayName;

        _view = new WebView2 { Dock = DockStyle.Fill };
        _engine = new Engine();
        AppSettings settings = Program.Settings.Load();
        // Saved sizes below 800 by 560 are replaced by defaults; for example, a saved width of 700
        // opens 1320 wide.
        ClientSize = new Size(settings.Width >= 800 ? settings.Width : 1320,
            settings.Height >= 560 ? settings.Height : 860);
        MinimumSize = new Size(880, 560);
        StartPosition = FormStartPosition.CenterScreen;
        if (settings.Maximized) WindowState = FormWindowState.Maximized;
        Icon = AppIcon.ForWindow();
        // The form and the WebView's default background share one colour, so the view matches the
        // window before the page paints.
        BackColor = ValnovikTheme.IsDark ? Color.FromArgb(21, 25, 31) : Color.FromArgb(243, 245, 248);
        _view.DefaultBackgroundColor = BackColor;
        Controls.Add(_view);
        _api = new Api(this, _engine, startFile);

        // The setup runs once the form loads, when the window handle exists.
        Load += async (_, _) => await StartAsync();
        FormClosing += OnClosing;
        // Disposing the engine asks its child to quit, waits briefly, then kills it.
        FormClosed += (_, _) => { _engine.Dispose(); Runtime.CleanWork(); };
    }

    private async Task StartAsync() {
        // Warm the engine in parallel with the WebView2 runtime.
        _engine.WarmUpAsync();
        try {
            var data = System.IO.Path.Combine(Runtime.Paths.LocalDataDir, "WebView2");
            System.IO.Directory.CreateDirectory(data);
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await _view.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException
                                   or IOException or UnauthorizedAccessException) {
            ValnovikDialogs.Note(this, Program.Product.DisplayName, "LanbeLia Editor needs Microsoft Edge WebView2",
                "Windows 10 and 11 normally have it. Install the free WebView2 Runtime from Microsoft (search for \"WebView2 Runtime\"), then open LanbeLia Editor again.\n\n" + ex.Message, TaskDialogIcon.Error);
            // Set before Close so OnClosing lets the close through instead of asking a page that
            // never loaded.
            _quitting = true;
            Close();
            return;
        }

        string web;
        try { web = Runtime.Web; }   // unpacks on first run; reused after
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
            ValnovikDialogs.Note(this, Program.Product.DisplayName, "The app's files could not be unpacked", ex.Message, TaskDialogIcon.Error);
            _quitting = true;
            Close();
            return;
        }

        CoreWebView2 core = _view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // Covers every resource context and source kind, so all app files and API calls go through
        // Api.Handle with the unpacked web folder.
        core.AddWebResourceRequestedFilter("https://" + Host + "/*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) => _api.Handle(core, e, web);
        core.NewWindowRequested += (_, e) => { e.Handled = true; Browser.Open(e.Uri, this); };            // no popups; open in the default browser
        // Only the virtual host and blob: URLs stay in the window, matched case-insensitively; any
        // other target is cancelled and opened externally.
        core.NavigationStarting += (_, e) => {
            if (!e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)
                && !e.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) {
                e.Cancel = true; Browser.Open(e.Uri, this);
            }
        };
        core.WebMessageReceived += OnMessage;
        core.ProcessFailed += (_, e) => {
            // Only browser or renderer exits show the notice; other failure kinds pass silently.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessExited)
                ValnovikDialogs.Note(this, Program.Product.DisplayName, "The window stopped working",
                    "Your saved files are safe. Close LanbeLia Editor and open it again.", TaskDialogIcon.Warning);
        };
        core.Navigate("https://" + Host + "/index.html");
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        try {
            // Only "drop" is used: the OS gives us the file objects.
            if (e.TryGetWebMessageAsString() != "drop" || e.AdditionalObjects == null) return;
            // A dropped folder is filtered out here because File.Exists is false for directories.
            var paths = e.AdditionalObjects.OfType<CoreWebView2File>().Select(f => f.Path).Where(File.Exists).ToArray();
            if (paths.Length == 0) return;
            var msg = new JsonObject { ["type"] = "dropped", ["paths"] = new JsonArray(paths.Select(p => (JsonNode)p).ToArray()) };
            _view.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString());
        }
        catch { }
    }

    /// <summary>
    /// Must set e.Cancel before the first await, because WinForms reads it when the handler returns
    /// at that await.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e) {
        SaveBounds();
        if (_quitting || _view.CoreWebView2 == null) return;     // true close: already allowed, or nothing to ask
        e.Cancel = true;                                          // WebView2 is out-of-process, so veto here and ask the page
        // Reset so an acknowledgement from an earlier close attempt does not count for this one.
        _ack = false;
        try { _view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"close\"}"); }
        catch { QuitNow(); return; }
        await Task.Delay(2500);                                   // force quit if the page doesn't reply
        // An acknowledged close is not forced; the window then waits for QuitNow.
        if (!_ack && !_quitting) QuitNow();
    }

    /// The page finished its exit actions and closing chores and asked us to quit.
    public void CloseAcknowledged() => _ack = true;
    /// <summary>
    /// BeginInvoke queues Close to run after the current handler, and _quitting is already true, so
    /// OnClosing allows it.
    /// </summary>
    public void QuitNow() { _quitting = true; BeginInvoke(Close); }

    private void SaveBounds() {
        try {
            AppSettings settings = Program.Settings.Load();
            settings.Maximized = WindowState == FormWindowState.Maximized;
            // Size is saved only in the normal state, so a maximised or minimised size never
            // replaces the restored one.
            if (WindowState == FormWindowState.Normal) {
                settings.Width = ClientSize.Width;
                settings.Height = ClientSize.Height;
            }
            Program.Settings.Save(settings);
        }
        catch { }
    }
}
