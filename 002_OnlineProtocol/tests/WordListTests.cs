/*
 * Checks WordList parsing, matching and editing. Parse keeps valid terms once, in lowercase, and
 * lists the lines it refuses. Masked and Find match terms through case, accents, full-width
 * letters, spacing, punctuation, repeated letters and surrogate pairs, but report stars and
 * positions against the text as written. Term, Problem, Of, With, Without and Text cover how a
 * list is edited and written back out.
 */
using Online.Protocol.Chat;

namespace Online.Protocol.Tests;

public class WordListTests
{
    /// <summary>
    /// Text after # is dropped and CRLF is handled. "x" and "d*mn" are refused, while the repeat
    /// "Damn" is dropped without being listed as refused.
    /// </summary>
    private static readonly WordList List = WordList.Parse("# words\ndamn\nshit # note\nx\n*ass\nd*mn\r\nDamn\n");

    [Fact]
    public void Parse_KeepsGoodTermsOnceAndListsRefusedLines()
    {
        Assert.Equal(["damn", "shit", "*ass"], List.Terms);
        Assert.Equal(["x", "d*mn"], List.Rejected);
    }

    [Fact]
    public void Masked_StarsTheWrittenCharactersOfEachDisguise()
    {
        const string text = "DÄMN, ｓｈｉｔ, s-h-i-t, sh!t, s h i t, daaamns and badass classic";

        // A leading star lets "*ass" match at the end of "badass" and star the whole word, yet
        // "classic" stays. "daaamns" is starred in full, across its repeats and the trailing s.
        Assert.Equal("****, ****, *******, ****, * * * *, ******* and ****** classic", List.Masked(text));
    }

    [Fact]
    public void Find_ReportsPositionsInTheTextAsWritten()
    {
        // A mathematical bold word is surrogate pairs; a combining mark is dropped by folding.
        Assert.Equal([(2, 8, "shit"), (11, 5, "damn")], List.Find("a 𝐬𝐡𝐢𝐭 DA\u0308MN!"));
        Assert.Equal("damn", List.First("oh DAMN"));
        Assert.Null(List.First("a classic match"));
        Assert.Null(WordList.Empty.First("shit"));
        Assert.Empty(WordList.Empty.Find("shit"));
    }

    [Fact]
    public void Terms_AreKeptInOneFormAndEditedWithoutProblemChecks()
    {
        Assert.Equal("big word", WordList.Term("  Big   Word "));
        Assert.Null(WordList.Problem("*ab*"));
        Assert.Equal("a term is 2 to 40 characters", WordList.Problem("a"));
        Assert.Equal("a term is letters a-z, digits and spaces (a star at either end)", WordList.Problem("d*mn"));
        Assert.Equal("a term has two letters or more", WordList.Problem("* ab"));

        WordList list = WordList.Of(["Big Word", "big word"]);
        Assert.Equal(["big word"], list.Terms);
        // Adding a term already in the list, in any case, returns the same instance.
        Assert.Same(list, list.With("BIG WORD"));
        // Text writes each heading line as a # comment, then the terms one per line.
        Assert.Equal("# heading\n# second\nbig word\nheck\n", list.With("heck").Text("heading\nsecond"));
        Assert.Equal("big word", list.With("heck").First("that big-word"));
        Assert.Empty(list.Without("big word").Terms);
    }
}
