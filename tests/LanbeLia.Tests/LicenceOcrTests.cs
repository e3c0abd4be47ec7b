/*
 * Exercises the page's licence and OCR calls. Most tests open a MainForm with Ui.Open, send JSON
 * bodies through Ui.Call as the page would, and close the form with Ui.Close.
 * RefusesOtherUrlsAndPaths calls Licence.Handle directly instead. The last two tests check
 * OcrLines.Merge and OcrLines.Join on hand-made boxes and words.
 */
using System.Text.Json.Nodes;

namespace LanbeLia.Tests;

/// <summary>The page's licence and OCR calls, and the rules they rest on.</summary>
public class LicenceOcrTests
{
    private static JsonNode? Licence(MainForm form, string body) => Ui.Call(form, "licence", body);

    [Fact]
    public void LicenceStoreSavesAndLoadsAcrossARestart()
    {
        string file = Path.Combine(Runtime.Paths.SettingsDir, "licence.json");
        // Deleting the licence file first means the initial load finds nothing saved, so its
        // answer must be null.
        File.Delete(file);
        MainForm form = Ui.Open();
        Assert.Null(Licence(form, "{\"op\":\"load\"}"));
        Assert.Equal(true, Licence(form, "{\"op\":\"save\",\"value\":{\"key\":\"k1\"}}")!.GetValue<bool>());
        Assert.True(File.Exists(file));
        Ui.Close(form);
        // A second form must read back the key that the first form saved.
        form = Ui.Open();
        Assert.Equal("{\"key\":\"k1\"}", Licence(form, "{\"op\":\"load\"}")!.ToJsonString());
        Ui.Close(form);
    }

    [Fact]
    public void DeviceIsStable()
    {
        MainForm form = Ui.Open();
        JsonNode device = Licence(form, "{\"op\":\"device\"}")!;
        // The id must be win- followed by 32 lower-case hex digits, and asking twice must give
        // identical JSON.
        Assert.Matches("^win-[0-9a-f]{32}$", device["id"]!.GetValue<string>());
        Assert.Equal(Environment.MachineName, device["name"]!.GetValue<string>());
        Assert.Equal(device.ToJsonString(), Licence(form, "{\"op\":\"device\"}")!.ToJsonString());
        Ui.Close(form);
    }

    [Fact]
    public void OpenStartsTheBrowserOnlyForTheLicensingSite()
    {
        MainForm form = Ui.Open();
        // The bad URL's host begins with the good host, so only an exact host match refuses it.
        const string good = "https://licensing.example/buy", bad = "https://licensing.example.evil/buy";
        Ui.Browser(good);
        Ui.Browser(bad);
        Assert.False(Licence(form, "{\"op\":\"open\",\"url\":\"" + bad + "\"}")!.GetValue<bool>());
        Assert.True(Licence(form, "{\"op\":\"open\",\"url\":\"" + good + "\"}")!.GetValue<bool>());
        Assert.True(Ui.Opens("licensing.example/buy"));
        Assert.DoesNotContain("evil", File.ReadAllText(Ui.Opened));
        Ui.Close(form);
    }

    [Fact]
    public void PostToTheLicenceApiAnswersStatusZeroWhereTheServerCannotBeReached()
    {
        MainForm form = Ui.Open();
        Assert.Equal("{\"status\":0}", Licence(form, "{\"op\":\"post\",\"path\":\"/api/licence/check\",\"body\":{}}")!.ToJsonString());
        Ui.Close(form);
    }

    [Theory]
    [InlineData("open", "url", "http://licensing.example/buy")]
    [InlineData("open", "url", "https://licensing.example")]
    [InlineData("open", "url", "HTTPS://LICENSING.EXAMPLE/buy")]
    [InlineData("post", "path", "/api/other")]
    [InlineData("post", "path", "/api/licence/../admin")]
    public void RefusesOtherUrlsAndPaths(string op, string key, string value)
    {
        // These cases run without a form. Plain http, a bare host, an upper-case scheme and host,
        // another API path and a path climbing with .. must all be refused: open answers false and
        // post answers {"status":0}.
        JsonNode answer = LanbeLia.Licence.Handle(new JsonObject { ["op"] = op, [key] = value }).Result!;
        Assert.Equal(op == "open" ? "false" : "{\"status\":0}", answer.ToJsonString());
    }

    [Fact]
    public void OcrListsArabicThenEnglish()
    {
        MainForm form = Ui.Open();
        // Exactly two languages are expected, Arabic before English, each with its display name.
        Assert.Equal("[{\"tag\":\"ar\",\"name\":\"Arabic\"},{\"tag\":\"en\",\"name\":\"English\"}]",
            Ui.Call(form, "ocr", "{\"op\":\"languages\"}")!.ToJsonString());
        Ui.Close(form);
    }

    /// <summary>A PNG of the lines, drawn 40 px apart.</summary>
    private static string Image(params string[] lines)
    {
        string file = Path.Combine(Ui.Home, Guid.NewGuid() + ".png");
        // Three lines make a 500 by 220 canvas, with line i drawn at x 30 and top 20 + 60·i.
        using var bitmap = new Bitmap(500, 40 + 60 * lines.Length);
        using var graphics = Graphics.FromImage(bitmap);
        using var font = new Font("DejaVu Sans", 24);
        graphics.Clear(Color.White);
        for (int i = 0; i < lines.Length; i++)
        {
            graphics.DrawString(lines[i], font, Brushes.Black, 30, 20 + 60 * i);
        }
        bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        return file;
    }

    private static JsonArray Read(MainForm form, string path) =>
        Ui.Call(form, "ocr", new JsonObject { ["op"] = "read", ["path"] = path }.ToJsonString())!.AsArray();

    [Fact]
    public void OcrReadsLinesTopToBottomWithTheArabicPassForArabic()
    {
        MainForm form = Ui.Open();
        // The first line starts at 30/500 = 0.06 across and 20/220 ≈ 0.09 down, inside the ranges
        // below, so the boxes are fractions of the image size.
        JsonArray lines = Read(form, Image("Hello world again", "The quick brown fox", "jumps over the dog"));
        Assert.Equal(new[] { "Hello world again", "The quick brown fox", "jumps over the dog" }, lines.Select(l => l!["text"]!.GetValue<string>()));
        JsonNode first = lines[0]!;
        Assert.InRange(first["x"]!.GetValue<double>(), 0.04, 0.1);
        Assert.InRange(first["y"]!.GetValue<double>(), 0.05, 0.15);
        Assert.InRange(first["w"]!.GetValue<double>(), 0.4, 0.8);
        Assert.InRange(first["h"]!.GetValue<double>(), 0.05, 0.15);

        lines = Read(form, Image("مرحبا بالعالم", "Hello world"));
        Assert.Equal("مرحبا بالعالم", lines[0]!["text"]!.GetValue<string>());
        // An rtlShare of 1 marks the whole first line as right-to-left.
        Assert.Equal(1, lines[0]!["rtlShare"]!.GetValue<double>());
        Assert.Equal("Hello world", lines[1]!["text"]!.GetValue<string>());
        // A path to no file is answered with ok false rather than a thrown error.
        Assert.False(Ui.Call(form, "ocr", "{\"op\":\"read\",\"path\":\"/missing.png\"}")!["ok"]!.GetValue<bool>());
        Ui.Close(form);
    }

    /// <summary>
    /// Every box is 0.5 wide and 0.1 high; only the text, position and right-to-left share vary.
    /// </summary>
    private static OcrLineBox Box(string text, double x, double y, double rtl) => new(text, x, y, 0.5, 0.1, rtl);

    [Fact]
    public void MergeKeepsRightToLeftArabicLinesAndOrdersTopToBottomThenLeftToRight()
    {
        var arabic = new[] { Box("مرحبا", 0.1, 0.1, 1), Box("Helo", 0.1, 0.5, 0), Box("Only", 0.6, 0.8, 0) };
        var other = new[] { Box("Lojo", 0.12, 0.1, 0), Box("Hello", 0.1, 0.5, 0), Box("Left", 0.0, 0.8, 0) };
        // At y 0.1 the right-to-left Arabic line beats Lojo, and at y 0.5 the other pass's Hello
        // replaces Helo. Both lines at y 0.8 stay, Left at x 0 before Only at x 0.6.
        Assert.Equal(new[] { "مرحبا", "Hello", "Left", "Only" }, OcrLines.Merge(arabic, other).Select(l => l.Text));
        Assert.Equal(new[] { "Hello" }, OcrLines.Merge(null, new[] { other[1] }).Select(l => l.Text));
    }

    [Fact]
    public void JoinReadsAnArabicLineRightToLeftKeepingLatinAndNumbersInTheirOrder()
    {
        var words = new[] { new OcrWord("PDF", 0, 0, 40, 10), new OcrWord("2024", 50, 0, 40, 10), new OcrWord("ملف", 100, 0, 40, 10), new OcrWord("هذا", 150, 0, 40, 10) };
        // The Arabic words come out right to left, starting with the one at x 150, while PDF 2024
        // keeps its left-to-right order.
        Assert.Equal("هذا ملف PDF 2024", OcrLines.Join(words));
        Assert.Equal("PDF 2024", OcrLines.Join(words.Take(2).ToList()));
    }
}
