namespace LanbeLia;

/// One OCR'd word and its box.
internal readonly record struct OcrWord(string Text, double X, double Y, double W, double H);

/// A line's box; `RtlShare` is the share of its text in right-to-left script.
internal sealed record OcrLineBox(string Text, double X, double Y, double W, double H, double RtlShare);
