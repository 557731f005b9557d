using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Online.Protocol.Chat;

/// A compiled set of banned terms.  Text is folded first (`TextFold.Of`), and matches are reported
/// at their positions in what was written.  Between a term's characters matching allows anything
/// that isn't a letter, digit or space (`s-h-i-t`, `s_h_i_t`), a letter may be repeated
/// (`daaaamn`), and common digit and sign swaps count for their letters (`sh!t`, `a$$`).  A lone
/// term of three letters or more also matches spaced apart (`s h i t`).
///
/// A star at either end of a term lets it run on into the rest of the word on that side; without
/// one, the term has to stand as a word of its own, with an optional plural ending.
public sealed class WordList
{
    /// What `Find` and `First` report for a text that takes longer than `MostTime` to check.
    public const string TooSlow = "(took too long to check)";

    /// A list with no terms.
    public static WordList Empty { get; } = new(
        Array.Empty<string>(),
        Array.Empty<string>());
    /// <summary>
    /// Null only when the list has no terms; `First` and `Find` then report nothing.
    /// </summary>
    private readonly Regex? _pattern;

    // Not preceded / not followed by a letter or digit in any script.
    private const string NotWord = @"(?<![\p{L}\p{N}])";
    /// <summary>
    /// With `NotWord` before a term, a match can't begin or end inside a longer run of letters or
    /// digits.
    /// </summary>
    private const string WordEnds = @"(?![\p{L}\p{N}])";
    // What may come between a term's characters: no letter, digit, whitespace, or a sign that
    // stands in for a letter (`!|@$+`).
    private const string Between = @"[^\p{L}\p{N}\s!|@$+]*";
    // The same, with at least one whitespace character among it.
    private const string Spaced = @"[^\p{L}\p{N}\s!|@$+]*\s[^\p{L}\p{N}!|@$+]*";
    // What may come between a term's words.
    private const string Gap = @"[^\p{L}\p{N}]*";
    // The plural ending of a term whose end isn't starred.
    private const string Plural = @"[s5$z]*";
    // The rest of the word a starred end takes in; the leading one is lazy.
    private const string WordStart = @"[\p{L}\p{N}]*?";
    /// <summary>
    /// Greedy, so a starred end takes in the whole rest of the word; `WordStart` is lazy so the
    /// match starts as late as it can.
    /// </summary>
    private const string WordRest = @"[\p{L}\p{N}]*";
    private WordList(IReadOnlyList<string> terms, IReadOnlyList<string> rejected)
    {
        Terms = terms;
        Rejected = rejected;
        // Each term gets its own group `t0`, `t1` and so on, numbered by its place in `Terms`, so
        // `TermOf` can name which one matched. The timeout turns a slow match into a
        // `RegexMatchTimeoutException` rather than a stall.
        _pattern = terms.Count == 0
            ? null
            : new Regex(
                string.Join('|', terms.Select((t, i) => $"(?<t{i}>{Pattern(t)})")),
                RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
                MostTime);
    }

    // How long one match may take; past it `Find` and `First` report `TooSlow`.
    private static readonly TimeSpan MostTime = TimeSpan.FromMilliseconds(250);

    /// The terms, in the order they were given.
    public IReadOnlyList<string> Terms { get; }

    /// The lines `Parse` set aside because `Problem` refused them.  `Of`, `With` and `Without`
    /// have none.
    public IReadOnlyList<string> Rejected { get; }

    /// Reads a word file.  One term per line; a `#` starts a comment to the end of the line, so
    /// `word # note` is the term `word`.  Blank lines are skipped, and a line `Problem` refuses is
    /// remembered in `Rejected` while the rest of the file is still read.
    public static WordList Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var terms = new List<string>();
        var rejected = new List<string>();
        foreach (string raw in text.Split('\n'))
        {
            // Everything after the first `#` is dropped, so a term can never hold a `#`.
            int c = raw.IndexOf('#', StringComparison.Ordinal);
            var written = (c < 0 ? raw : raw[..c]).Trim();
            if (written.Length == 0)
            {
                continue;
            }

            // A refused line doesn't stop the read; it is kept in `Rejected` and the next line is
            // read.
            if (Problem(written) is not null)
            {
                // Remembered as the line the file says rather than what `Term` makes of it.
                rejected.Add(written);
                continue;
            }

            var term = Term(written);
            // A term written two ways that `Term` makes the same, such as `Word` and `word`, is
            // kept once, where it first appears.
            if (!terms.Contains(term))
            {
                terms.Add(term);
            }
        }
        return new(terms, rejected);
    }

    /// A list of the given terms, with nothing remembered as refused.
    public static WordList Of(IEnumerable<string> terms) =>
        new(terms.Select(Term).Distinct().ToArray(), Array.Empty<string>());

    /// A term written the way the list keeps it: trimmed, lower case, one space between words.
    /// Stars stay.
    public static string Term(string written)
    {
        // Only spaces are collapsed; tabs and other whitespace stay inside the term and are then
        // refused by `Problem`.
        string[] words = written.Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words);
    }

    /// Why a term written this way would never be put into the list, or `null` if it would.
    ///
    /// A star at either end is the only wildcard there is; one in the middle is refused.
    public static string? Problem(string written)
    {
        // Null is read as empty, so it is refused for length rather than thrown on.
        string term = Term(written ?? "");
        var core = term.Trim('*');

        // The length counts any stars, so `*ab*` is four characters.
        if (term.Length < 2 || term.Length > 40)
        {
            return "a term is 2 to 40 characters";
        }

        // Only the core is checked, so a star in the middle is refused here, while stars at the
        // ends pass.
        if (core.Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or ' ')))
        {
            return "a term is letters a-z, digits and spaces (a star at either end)";
        }

        // A core of one letter or none is refused, as is a space left next to a star, as in `*
        // ab`.
        if (core.Count(c => c != ' ') < 2 || core.StartsWith(' ') || core.EndsWith(' '))
        {
            return "a term has two letters or more";
        }

        return null;
    }

    /// The list with this term added, or returned as it is if it was already there.
    public WordList With(string term)
    {
        var t = Term(term);
        // `With` doesn't run `Problem`, so a term it adds is only as sound as the caller made it.
        return Terms.Contains(t) ? this : new(Terms.Concat(new[] { t }).ToArray(), Array.Empty<string>());
    }

    /// The list with this term taken out, whether or not it was there.
    public WordList Without(string term)
    {
        var t = Term(term);
        return new(Terms.Where(x => x != t).ToList(), Array.Empty<string>());
    }

    /// Every term on its own line followed by a newline, `heading` put first when given with each
    /// of its lines behind a `#` and a space.
    public string Text(string? heading = null) =>
        (heading is null ? "" : string.Concat(heading.Split('\n').Select(l => "# " + l + "\n"))) +
        string.Concat(Terms.Select(t => t + "\n"));

    /// The first banned term found in `text`, or `null` if there is none.
    public string? First(string text)
    {
        var folded = TextFold.Of(text);
        try
        {
            // A list with no terms has no pattern, so `hit` is null and the answer is `null`.
            var hit = _pattern?.Match(folded.Text);
            return hit is not null && hit.Success ? TermOf(hit) : null;
        }
        catch (RegexMatchTimeoutException) { return TooSlow; }
    }

    /// Where every banned term starts and how long it is in `text`, in order, with the term it
    /// matched.
    public IReadOnlyList<(int Start, int Length, string Term)> Find(string text)
    {
        var folded = TextFold.Of(text);
        var found = new List<(int Start, int Length, string Term)>();
        try
        {
            for (var m = _pattern?.Match(folded.Text); m is not null && m.Success; m = m.NextMatch())
            {
                // Skipping a zero-width match lets `NextMatch` move on, so the loop can't stall on
                // it.
                if (m.Length == 0)
                {
                    continue;                     // a zero-width match is nothing to mask
                }

                // Match positions are in the folded text; `Original` maps them back to the text as
                // written, whose length may differ.
                var (start, length) = folded.Original(m.Index, m.Length);
                found.Add((start, length, TermOf(m)));
            }
        }
        catch (RegexMatchTimeoutException) { return new[] { (0, text.Length, TooSlow) }; }
        // On a timeout, matches found so far are dropped and the whole text is reported as one
        // `TooSlow` hit.
        return found;
    }

    /// The text with each banned term's characters replaced by `*`, leaving the rest alone, so a
    /// client can show a message with only the banned words missing rather than dropping the whole
    /// line.  Whitespace is left in place so a masked paragraph keeps its shape.
    public string Masked(string text)
    {
        var hits = Find(text);
        if (hits.Count == 0)
        {
            return text;
        }

        // Hits may overlap; masking the same character twice does no harm.
        var chars = new StringBuilder(text);
        foreach (var (start, length, _) in hits)
        {
            for (var i = start; i < start + length; i++)
            {
                if (!char.IsWhiteSpace(chars[i]))       // keep the shape of the message
                {
                    chars[i] = '*';
                }
            }
        }
        return chars.ToString();
    }

    private string TermOf(Match m)
    {
        for (var i = 0; i < Terms.Count; i++)
        {
            if (m.Groups[$"t{i}"].Success)
            {
                return Terms[i];
            }
        }

        // Reached only if no named group succeeded, which a successful match of the joined pattern
        // shouldn't allow.
        return Terms[0];
    }

    // One term's pattern: its characters' classes, each repeatable, joined by `Between` within a
    // word and `Gap` between words; a lone term of three letters or more may also be spaced apart.
    private static string Pattern(string term)
    {
        var open = term.StartsWith('*');
        var close = term.EndsWith('*');
        var words = term.Trim('*').Split(' ');
        // Every character class takes `+`, so a repeated letter such as `daaaamn` still matches
        // `damn`.
        var joined = string.Join(Gap, words.Select(w => string.Join(Between, w.Select(c => Class(c) + "+"))));
        if (words.Length == 1 && words[0].Length >= 3)
        {
            // The spaced form has no `+`, so each letter appears once; for example `shit` also
            // matches `s h i t`.
            joined = $"(?:{joined}|{string.Join(Spaced, words[0].Select(Class))})";
        }

        // With no star at the end, the term must end the word, after an optional plural such as
        // `s`, `5`, `$` or `z`.
        return NotWord +          // not inside a letter run
            (open ? WordStart : "") +
            joined +
            (close ? WordRest : Plural + WordEnds);
    }

    /// Each character's class: the letter with the digits and signs commonly written for it, or
    /// the character itself, escaped.
    private static string Class(char c) => c switch
    {
        'a' => @"[a4@]",
        'b' => @"[b8]",
        'e' => @"[e3]",
        'g' => @"[g96]",
        'i' => @"[i1!|]",
        'l' => @"[l1|]",
        'o' => @"[o0]",
        's' => @"[s5$]",
        't' => @"[t7+]",
        'u' => @"[uv]",
        'z' => @"[z2]",
        _ => Regex.Escape(c.ToString()),
    };
}
