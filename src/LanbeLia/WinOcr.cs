namespace LanbeLia;

/// <summary>
/// Local OCR through the Windows OCR engine. The image is scaled down to the
/// engine's maximum dimension first; the resulting lines are normalized to the
/// image size.
/// </summary>
internal static class WinOcr
{
    /// <summary>The OCR-capable language tags installed (none when WinRT is unavailable).</summary>
    public static IReadOnlyList<string> Languages()
    {
        // An Arabic engine first, then one other engine - English when it is
        // installed, otherwise the first non-Arabic one.
        try
        {
            var tags = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();
            var ar = tags.FirstOrDefault(t => t.StartsWith("ar", StringComparison.OrdinalIgnoreCase));
            var latin = tags.FirstOrDefault(t => t.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                        ?? tags.FirstOrDefault(t => !t.StartsWith("ar", StringComparison.OrdinalIgnoreCase));
            // Missing languages are dropped, so the list holds zero, one or two tags, Arabic first
            // when present.
            return new[] { ar, latin }.Where(t => t != null).Select(t => t!).ToList();
        }
        catch (Exception)
        {
            // Any WinRT failure is reported as no languages, so callers must handle an empty list.
            return Array.Empty<string>();
        }
    }

    /// <summary>The display name for a language tag (the tag itself when unknown).</summary>
    public static string Name(string tag)
    {
        // An invalid or unknown tag throws here, which falls back to showing the raw tag.
        try { return new Windows.Globalization.Language(tag).DisplayName; }
        catch (Exception) { return tag; }
    }

    /// <summary>
    /// Recognizes the image with the engine of each given tag. The Arabic pass
    /// and the other pass are merged by overlap into one list of lines.
    /// </summary>
    public static async Task<List<OcrLineBox>> ReadAsync(string path, IReadOnlyList<string> tags)
    {
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // Scale is capped at 1 so small images are never enlarged; a 20000 by 5000 page with a
        // 10000 limit becomes 10000 by 2500.
        double scale = Math.Min(1.0, (double)Windows.Media.Ocr.OcrEngine.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new Windows.Graphics.Imaging.BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Floor(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Floor(decoder.PixelHeight * scale)),
            InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
        };
        // Both passes recognize this same scaled bitmap, so line boxes are normalized against its
        // size rather than the decoded file's.
        using var bitmap = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform,
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

        List<OcrLineBox>? arabic = null, nonArabic = null;
        foreach (string tag in tags)
        {
            // A tag whose engine cannot be created is skipped, leaving that pass null; Merge
            // treats null as no lines.
            var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(tag));
            if (engine == null) continue;
            var result = await engine.RecognizeAsync(bitmap);
            var lines = new List<OcrLineBox>();
            foreach (var line in result.Lines)
            {
                var boxed = OcrLines.Line(line.Words.Select(w =>
                    new OcrWord(w.Text, w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height)).ToList(),
                    bitmap.PixelWidth, bitmap.PixelHeight);
                if (boxed != null) lines.Add(boxed);
            }
            // Each tag overwrites its slot, so with two non-Arabic tags only the last one's lines
            // survive.
            if (tag.StartsWith("ar", StringComparison.OrdinalIgnoreCase)) arabic = lines;
            else nonArabic = lines;
        }
        return OcrLines.Merge(arabic, nonArabic);
    }
}
