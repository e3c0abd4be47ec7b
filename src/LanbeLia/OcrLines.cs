using System;
using System.Collections.Generic;
using System.Linq;
using Valnovik.Common;

namespace LanbeLia;

/// <summary>
/// Joins OCR words of one line into a single text, in visual order for the
/// script the words actually use.
/// </summary>
internal static class OcrLines
{
    /// <summary>
    /// Orders the words of one line by position in the line's reading
    /// direction (right to left when any letter is right-to-left script), then
    /// turns each run of the other script around so it reads in its own
    /// direction.
    /// </summary>
    public static string Join(IReadOnlyList<OcrWord> words)
    {
        if (words.Count == 0) return "";
        bool arabic = words.Any(w => w.Text.Any(c => char.IsLetter(c) && TextDirection.IsRightToLeftScript(c)));

        // Arabic reads right to left, so the rightmost word comes first.
        var ordered = (arabic ? words.OrderByDescending(w => w.X + w.W / 2) : words.OrderBy(w => w.X + w.W / 2)).ToList();
        Flow target = arabic ? Flow.L : Flow.R;
        var flows = ordered.Select(w => Kind(w.Text)).ToArray();

        for (int s = 0; s < ordered.Count; s++)
        {
            if (flows[s] != target) continue;
            // A run of the other script reaches up to the next word in the
            // line's own script; on an Arabic line the numbers directly before
            // it belong to the run as well.
            int start = s, end = s;
            // Only a digit-bearing neutral word is pulled into the run; the first neutral word
            // without a digit stops the walk.
            while (arabic && start > 0 && flows[start - 1] == Flow.N)
            {
                if (!ordered[start - 1].Text.Any(char.IsDigit)) break;
                start--;
            }
            // The run extends past neutral words to the last target-script word before the line's
            // own script resumes, so trailing neutrals stay outside it.
            for (int k = s + 1; k < ordered.Count && flows[k] != (arabic ? Flow.R : Flow.L); k++)
                if (flows[k] == target) end = k;
            // The flows array is reversed in step with the words so later indices still describe
            // the same words.
            ordered.Reverse(start, end - start + 1);
            Array.Reverse(flows, start, end - start + 1);
            // Scanning resumes after the reversed run so it is never reversed twice.
            s = end;
        }
        return string.Join(" ", ordered.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
    }

    /// <summary>The direction a word reads in.</summary>
    private enum Flow { R, L, N }
    
    private static Flow Kind(string text) => TextDirection.FirstStrong(text) switch
    {
        TextFlow.LeftToRight => Flow.L,
        TextFlow.RightToLeft => Flow.R,
        _ => Flow.N,
    };

    /// <summary>One geometric line from its words (unit ink box).</summary>
    public static OcrLineBox? Line(IReadOnlyList<OcrWord> words, double imageW, double imageH)
    {
        string text = Join(words);
        // Empty joined text or a zero-size image yields null, which the caller drops.
        if (text.Trim().Length == 0 || imageW <= 0 || imageH <= 0) return null;
        double x = words.Min(w => w.X), y = words.Min(w => w.Y);
        double r = words.Max(w => w.X + w.W), b = words.Max(w => w.Y + w.H);
        // Coordinates become fractions of the image clamped to 0..1; a word at x 50 on a 200-wide
        // image gives 0.25.
        x = Math.Clamp(x / imageW, 0, 1);
        y = Math.Clamp(y / imageH, 0, 1);
        r = Math.Clamp(r / imageW, 0, 1);
        b = Math.Clamp(b / imageH, 0, 1);
        return new OcrLineBox(text, x, y, Math.Max(0, r - x), Math.Max(0, b - y), RtlShare(text));
    }

    /// <summary>Share of letters that are right-to-left script (mixed lines keep the base script's order).</summary>
    public static double RtlShare(string text)
    {
        int letters = 0, rtl = 0;
        foreach (char c in text)
        {
            if (!char.IsLetter(c)) continue;
            letters++;
            if (TextDirection.IsRightToLeftScript(c)) rtl++;
        }
        // A line with no letters, such as only digits, counts as 0 and so is treated as not
        // right-to-left.
        return letters == 0 ? 0 : (double)rtl / letters;
    }

    /// <summary>Fraction of the smaller box covered by the overlap (0..1).</summary>
    public static double Overlap(OcrLineBox a, OcrLineBox b)
    {
        double ox = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
        double oy = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
        if (ox <= 0 || oy <= 0) return 0;
        // The denominator floor avoids division by zero when a box has no area.
        return (ox * oy) / Math.Max(Math.Min(a.W * a.H, b.W * b.H), 1e-9);
    }

    /// <summary>
    /// Merges the two engines' reads of a page: the Arabic pass's mostly
    /// right-to-left lines are kept, then the other engine's lines and the
    /// Arabic pass's remaining lines are added where they cover no kept line by
    /// more than half. The result runs top to bottom, then left to right.
    /// </summary>
    public static List<OcrLineBox> Merge(IReadOnlyList<OcrLineBox>? arabic, IReadOnlyList<OcrLineBox>? other)
    {
        arabic ??= Array.Empty<OcrLineBox>();
        other ??= Array.Empty<OcrLineBox>();
        // Arabic-pass lines at least half right-to-left letters win over any overlapping read from
        // the other engine.
        var kept = arabic.Where(l => l.RtlShare >= 0.5).ToList();
        foreach (var l in other)
            if (!kept.Any(k => Overlap(k, l) > 0.5)) kept.Add(l);
        // Mostly left-to-right Arabic-pass lines are added last, so the other engine's read of the
        // same region is preferred.
        foreach (var l in arabic.Where(l => l.RtlShare < 0.5))
            if (!kept.Any(k => Overlap(k, l) > 0.5)) kept.Add(l);
        // Rounding Y to three places groups lines at nearly equal heights so they sort left to
        // right.
        return kept.OrderBy(l => Math.Round(l.Y, 3)).ThenBy(l => l.X).ToList();
    }
}
