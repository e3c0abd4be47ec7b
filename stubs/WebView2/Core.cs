// Stand-in for the WebView2 core (Microsoft.Web.WebView2.Core), which needs Windows and the Edge
// WebView2 runtime. It runs no page: FetchAsync, PostMessageFromPage and PostedMessages let a
// caller act as the page.
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Thrown where the WebView2 runtime is missing.</summary>
public class WebView2RuntimeNotFoundException : Exception
{
}

/// <summary>The browser environment; it makes responses.</summary>
public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

/// <summary>The page's browser: routes requests, navigations and messages.</summary>
public sealed class CoreWebView2
{
    private readonly WinForms.WebView2 _view;
    private readonly List<Regex> _filters = new();

    internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 view)
    {
        Environment = environment;
        _view = view;
    }

    public CoreWebView2Environment Environment { get; }

    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>The JSON sent to the page with PostWebMessageAsJson, in order.</summary>
    public List<string> PostedMessages { get; } = new();

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context,
        CoreWebView2WebResourceRequestSourceKinds sourceKinds) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

    /// <summary>Raises NavigationStarting and, unless cancelled, shows the text of the URI fetched with GET.</summary>
    public async void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel)
        {
            return;
        }
        CoreWebView2WebResourceResponse? response = await FetchAsync("GET", uri, null);
        _view.Text = response == null ? "" : new StreamReader(response.Content).ReadToEnd();
    }

    /// <summary>Requests a URI as the page would; null where no filter covers it or nothing answered.</summary>
    public async Task<CoreWebView2WebResourceResponse?> FetchAsync(string method, string uri, string? body)
    {
        if (!_filters.Any(f => f.IsMatch(uri)))
        {
            return null;
        }
        var content = body == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(body));
        var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method, content));
        WebResourceRequested?.Invoke(this, e);
        if (e.Deferral != null)
        {
            await e.Deferral.Completed;
        }
        return e.Response;
    }

    /// <summary>A message from the page, with the objects (such as files) that go with it.</summary>
    public void PostMessageFromPage(string text, params object[] additionalObjects) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(text, additionalObjects));

    public void PostWebMessageAsJson(string json) => PostedMessages.Add(json);
}

/// <summary>The browser's settings.</summary>
public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
}

public enum CoreWebView2WebResourceContext
{
    All,
}

public enum CoreWebView2WebResourceRequestSourceKinds
{
    All,
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited,
}

/// <summary>A request of the page.</summary>
public sealed record CoreWebView2WebResourceRequest(string Uri, string Method, Stream? Content);

/// <summary>An answer to a request.</summary>
public sealed record CoreWebView2WebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers);

/// <summary>Lets a handler answer a request later.</summary>
public sealed class CoreWebView2Deferral
{
    private readonly TaskCompletionSource<bool> _done = new();

    internal Task Completed => _done.Task;

    public void Complete() => _done.TrySetResult(true);
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

    public CoreWebView2WebResourceRequest Request { get; }

    public CoreWebView2WebResourceResponse? Response { get; set; }

    internal CoreWebView2Deferral? Deferral { get; private set; }

    public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; set; } = "";

    public bool Handled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }

    public bool Cancel { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _text;

    internal CoreWebView2WebMessageReceivedEventArgs(string text, IReadOnlyList<object>? additionalObjects)
    {
        _text = text;
        AdditionalObjects = additionalObjects;
    }

    public IReadOnlyList<object>? AdditionalObjects { get; }

    public string TryGetWebMessageAsString() => _text;
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; }
}

/// <summary>A file the page hands over.</summary>
public sealed class CoreWebView2File
{
    public CoreWebView2File(string path) => Path = path;

    public string Path { get; }
}
