// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), which needs Windows and the
// Edge WebView2 runtime. It has no browser engine: it shows, read-only, the text of the page it
// navigates to.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>The browser control: a read-only text box showing the navigated page's text.</summary>
public class WebView2 : TextBox
{
    public WebView2()
    {
        Multiline = true;
        ReadOnly = true;
        ScrollBars = ScrollBars.Both;
    }

    /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(), this);
        return Task.CompletedTask;
    }
}
