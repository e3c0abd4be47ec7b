using System.Text;
using Microsoft.Web.WebView2.Core;
using Valnovik.Common;

namespace LanbeLia;

/// <summary>
/// Answers every request to the virtual host: the files of the web folder.
/// </summary>
internal sealed class Api
{
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
    };

    private readonly MainForm _form;
    private readonly Engine _engine;
    private readonly string? _startFile;

    public Api(MainForm form, Engine engine, string? startFile)
    {
        _form = form;
        _engine = engine;
        _startFile = startFile;
    }

    /// <summary>Sets the response of a request under a deferral.</summary>
    public void Handle(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string web)
    {
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            e.Response = Serve(core, web, new Uri(e.Request.Uri).AbsolutePath);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>A file of the web folder by the URL's path; 404 where it is missing or unsafe.</summary>
    private static CoreWebView2WebResourceResponse Serve(CoreWebView2 core, string web, string path)
    {
        string rel = Uri.UnescapeDataString(path).TrimStart('/').Replace('/', '\\');
        string file = PayloadInstaller.IsSafeRelativePath(rel) ? PayloadInstaller.ResolveInside(web, rel) : "";
        if (!File.Exists(file))
        {
            return Respond(core, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }
        return Respond(core, 200, "OK",
            Types.TryGetValue(Path.GetExtension(file), out string? type) ? type : "application/octet-stream",
            File.ReadAllBytes(file));
    }

    private static CoreWebView2WebResourceResponse Respond(CoreWebView2 core, int status, string reason, string type, byte[] content) =>
        core.Environment.CreateWebResourceResponse(new MemoryStream(content), status, reason, "Content-Type: " + type);
}
