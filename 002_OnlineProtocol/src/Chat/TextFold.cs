using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Online.Protocol.Chat;

/// Text as `WordList` matches it: lower case, compatibility forms taken apart (full-width `ｓ` is
/// `s`) and combining marks dropped (`Ä` is `a`).  Each folded char remembers the char, or
/// surrogate pair, it came from, so a match maps back to what was written.
public sealed class TextFold
{
    // For each char of `Text`, where its written piece starts and ends.
    private readonly List<(int Start, int End)> _pieces;

    private TextFold(string text, List<(int Start, int End)> pieces)
    {
        Text = text;
        _pieces = pieces;
    }

    /// The folded text.
    public string Text { get; }

    public static TextFold Of(string text)
    {
        var folded = new StringBuilder(text.Length);
        var pieces = new List<(int Start, int End)>(text.Length);
        for (int at = 0; at < text.Length;)
        {
            int width = char.IsSurrogatePair(text, at) ? 2 : 1;
            string piece = text.Substring(at, width);
            // A lone surrogate is no character to normalize, so it is kept as written.
            if (!char.IsSurrogate(text[at]) || width == 2)
            {
                piece = piece.Normalize(NormalizationForm.FormKD).ToLowerInvariant();
            }

            foreach (char c in piece)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    folded.Append(c);
                    pieces.Add((at, at + width));
                }
            }
            at += width;
        }
        return new(folded.ToString(), pieces);
    }

    /// Where `length` chars of `Text` from `index` stand in the text as written.
    public (int Start, int Length) Original(int index, int length)
    {
        int start = _pieces[index].Start;
        return (start, _pieces[index + length - 1].End - start);
    }
}
