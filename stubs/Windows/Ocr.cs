// Stand-in for the Windows OCR engine (Windows.Media.Ocr), which exists only on Windows: it hands the
// work to Debian's tesseract.
using System.Diagnostics;
using System.Globalization;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

/// <summary>An OCR engine of one language, run through tesseract.</summary>
public sealed class OcrEngine
{
    private readonly string _code;

    private OcrEngine(string code) => _code = code;

    public static uint MaxImageDimension => 10000;

    /// <summary>Tesseract's languages as BCP-47 tags ("osd" and codes without a culture dropped).</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
        Codes.Value.Select(Tag).Where(t => t != null).Select(t => new Language(t!)).ToList();

    /// <summary>An engine for the language; null where tesseract lacks it.</summary>
    public static OcrEngine? TryCreateFromLanguage(Language language)
    {
        string code = CultureInfo.GetCultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;
        // The Windows engines read Latin letters beside their own script, so another language's
        // engine reads with tesseract's English model as well.
        return Codes.Value.Contains(code) ? new OcrEngine(code == "eng" ? code : code + "+eng") : null;
    }

    /// <summary>Reads the bitmap's words, with pixel boxes, grouped into lines.</summary>
    public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        bitmap.Image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        return Task.Run(() =>
        {
            try
            {
                // level page block paragraph line word left top width height confidence text; the
                // words of a line share page, block, paragraph and line.
                var lines = Tesseract(png, "stdout", "-l", _code, "tsv").Skip(1)
                    .Select(row => row.Split('\t'))
                    .Where(f => f.Length >= 12 && f[0] == "5" && f[11].Trim().Length > 0)
                    .GroupBy(f => string.Join(".", f, 1, 4))
                    .Select(line => new OcrLine(line.Select(f => new OcrWord(f[11],
                        new Rect(double.Parse(f[6]), double.Parse(f[7]), double.Parse(f[8]), double.Parse(f[9])))).ToList()))
                    .ToList();
                return new OcrResult(lines);
            }
            finally
            {
                File.Delete(png);
            }
        });
    }

    /// <summary>Tesseract's installed language codes, asked once.</summary>
    private static readonly Lazy<List<string>> Codes = new(() => Tesseract("--list-langs").Skip(1).Where(c => c != "osd").ToList());

    private static string? Tag(string code) =>
        CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.ThreeLetterISOLanguageName == code)?.Name;

    private static List<string> Tesseract(params string[] args)
    {
        var psi = new ProcessStartInfo("tesseract")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        using Process p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        var lines = new List<string>();
        while (p.StandardOutput.ReadLine() is string line)
        {
            lines.Add(line.Trim('\r'));
        }
        p.WaitForExit();
        return lines;
    }
}

/// <summary>The lines an engine read.</summary>
public sealed record OcrResult(IReadOnlyList<OcrLine> Lines);

/// <summary>One line's words.</summary>
public sealed record OcrLine(IReadOnlyList<OcrWord> Words);

/// <summary>One word and its box in pixels.</summary>
public sealed record OcrWord(string Text, Rect BoundingRect);
