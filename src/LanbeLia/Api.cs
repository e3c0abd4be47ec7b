/*
 * Answers each request to the virtual host. Handle holds a deferral and sends POST bodies under
 * /api/ to CallAsync, which routes by the name after /api/. Every other request goes to Serve,
 * which maps the URL path to a file of the web folder. API answers always go out as JSON with
 * status 200, even when they report a failure, because CallAsync turns each exception into an
 * Engine.Fail answer.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Valnovik.Common;

namespace LanbeLia;

/// <summary>
/// Answers every request to the virtual host: the page's POST /api/ calls, each with a JSON object
/// body and a JSON answer, and the files of the web folder.
/// </summary>
internal sealed class Api
{
    /// <summary>
    /// Keys ignore case, so APP.JS still gets the JavaScript type; Serve sends any unlisted
    /// extension as application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
    };

    /// <summary>
    /// CamelCase names the properties of OCR and settings answers, so Author is written as author;
    /// case-insensitive matching lets a saved settings value use either casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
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
    public async void Handle(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string web)
    {
        // The deferral keeps the response open across the awaits below, and finally completes it
        // on every path, including when reading or answering throws.
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            // AbsolutePath drops the query but keeps percent-escapes, which Serve undoes; the
            // method test is case-sensitive, so only an upper-case POST reaches CallAsync.
            string path = new Uri(e.Request.Uri).AbsolutePath;
            if (e.Request.Method == "POST" && path.StartsWith("/api/", StringComparison.Ordinal))
            {
                // A request with no content is passed on as an empty string, which the parse in
                // CallAsync then rejects.
                string body = e.Request.Content == null ? "" : await new StreamReader(e.Request.Content).ReadToEndAsync();
                string answer = await CallAsync(path.Substring("/api/".Length), body);
                e.Response = Respond(core, 200, "OK", Types[".json"], Encoding.UTF8.GetBytes(answer));
            }
            else
            {
                e.Response = Serve(core, web, path);
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>The answer to one call; Engine.Fail for an unknown name, a body that is not an object, or a throw.</summary>
    private async Task<string> CallAsync(string name, string text)
    {
        try
        {
            // Parse throws on empty or malformed text, and the catch below handles it; valid JSON
            // that is not an object, such as [] or null, gets its own message.
            if (JsonNode.Parse(text) is not JsonObject body)
            {
                return Engine.Fail("The request is not a JSON object.");
            }
            switch (name)
            {
                case "engine":
                    return await _engine.CallAsync(body);
                case "licence":
                    return (await Licence.Handle(body))?.ToJsonString() ?? "null";
                case "ocr":
                    return await Ocr(body);
                case "settings":
                    return Settings(body);
                case "start":
                    // The start file may be null, which answers {"file":null}; otherwise the path
                    // is made full against the current directory at the time of the call.
                    return new JsonObject { ["file"] = _startFile == null ? null : Path.GetFullPath(_startFile) }.ToJsonString();
                case "quit":
                    _form.CloseAcknowledged();
                    _form.QuitNow();
                    return "true";
                default:
                    return Engine.Fail("Unknown call: " + name);
            }
        }
        catch (Exception e)
        {
            // Every exception, including an unknown op's ArgumentException, becomes a failure
            // answer instead of reaching Handle.
            return Engine.Fail(e.Message);
        }
    }

    /// <summary>The OCR languages with their names, or the lines read from an image.</summary>
    private static async Task<string> Ocr(JsonObject body)
    {
        switch (Op(body))
        {
            case "languages":
                return JsonSerializer.Serialize(WinOcr.Languages().Select(t => new { tag = t, name = WinOcr.Name(t) }), Json);
            case "read":
                // Without a tags array, the read covers every language that WinOcr.Languages
                // returns.
                IReadOnlyList<string> tags = body["tags"]?.Deserialize<List<string>>() ?? WinOcr.Languages();
                // A missing path makes the null-forgiving access throw, and CallAsync returns that
                // as a failure.
                return JsonSerializer.Serialize(await WinOcr.ReadAsync(body["path"]!.GetValue<string>(), tags), Json);
            default:
                throw new ArgumentException("Unknown OCR op: " + Op(body));
        }
    }

    /// <summary>Loads, or saves, the author, style and recent files, leaving the window geometry as it is.</summary>
    private static string Settings(JsonObject body)
    {
        // Both ops load first, so save overwrites only these three fields and writes the rest back
        // as found.
        AppSettings settings = Program.Settings.Load();
        switch (Op(body))
        {
            case "load":
                return JsonSerializer.Serialize(new { settings.Author, settings.Style, settings.Recent }, Json);
            case "save":
                AppSettings value = body["value"].Deserialize<AppSettings>(Json) ?? new AppSettings();
                settings.Author = value.Author;
                settings.Style = value.Style;
                settings.Recent = value.Recent;
                Program.Settings.Save(settings);
                return "true";
            default:
                throw new ArgumentException("Unknown settings op: " + Op(body));
        }
    }

    /// <summary>
    /// A missing or null op gives an empty string, which falls to each switch's default; a
    /// non-string op throws from GetValue.
    /// </summary>
    private static string Op(JsonObject body) => body["op"]?.GetValue<string>() ?? "";

    /// <summary>A file of the web folder by the URL's path; 404 where it is missing or unsafe.</summary>
    private static CoreWebView2WebResourceResponse Serve(CoreWebView2 core, string web, string path)
    {
        // For example, /css/a%20b.css becomes css\a b.css, and the bare root / becomes an empty
        // string, which IsSafeRelativePath refuses.
        string rel = Uri.UnescapeDataString(path).TrimStart('/').Replace('/', '\\');
        // A refused path becomes an empty string, which File.Exists reports as missing, so the
        // request gets the 404 below.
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
