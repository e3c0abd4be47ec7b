using Valnovik.Common;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeLia;

/// <summary>
/// Per-user preferences: the last style, the author, window geometry and the
/// recent-files list.
/// </summary>
internal sealed class AppSettings
{
    public string Author { get; set; } = "";

    public JsonObject? Style { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public bool Maximized { get; set; }

    public List<string> Recent { get; set; } = new();
}

/// <summary>
/// The entry point: opens the main window, with the PDF named on the command
/// line when there is one, and holds the product identity and settings store.
/// </summary>
internal static class Program
{
    /// <summary>The product identity.</summary>
    internal static readonly ProductInfo Product = new("LanbeLia Editor", "LanbeLiaEditor", "lanbelia-editor", "1.3.4");

    /// <summary>Whether this is the Basic build.</summary>
    internal const bool Basic =
#if KPDF_BASIC
        true;
#else
        false;
#endif

    [STAThread]
    private static int Main(string[] args)
    {
        string? file = args.FirstOrDefault(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(a));

        return ValnovikApp.Run(Product, args, () => new MainForm(file));
    }

    internal static readonly SettingsStore<AppSettings> Settings = SettingsStore<AppSettings>.For(Product);
}
