namespace Online.Protocol;

using System.Globalization;

/// <summary>
/// One of the words a pack posts in a stat block: its offset, its kind, its name and the bounds
/// it is checked against.
/// </summary>
public sealed record StatRule(int At, StatWordKind Kind, string Name, float Low, float High,
                              bool Below, float ZLeast = 0, float? TriedTo = null)
{
    /// <summary>How many words one belongs to: one, or twelve for a set of points (four X, Y and Z).</summary>
    public int Words => Kind == StatWordKind.Points ? 12 : 1;
}

/// <summary>
/// What a stat pack's blocks hold, and the bounds each checked word must stay within: one block
/// per machine, then one per part (body, cockpit, booster).
/// </summary>
public static class StatPackRules
{
    /// <summary>The size in bytes of one machine's, or one part's, stat block.</summary>
    public const int BlockSize = 180;

    /// <summary>How many machine blocks there are.</summary>
    public const int Machines = 41;

    /// <summary>How many blocks one part kind has.</summary>
    public const int PartsOfAKind = 25;

    /// <summary>How many blocks there are, body then cockpit then booster.</summary>
    public const int Blocks = Machines + 3 * PartsOfAKind;

    /// <summary>How many words of one block are checked.</summary>
    public const int Words = 44;

    /// <summary>How many entries a pack's table may hold at once: every block's words.</summary>
    public const int MostEntries = Blocks * Words;

    /// <summary>The names of the part kinds, in block order.</summary>
    public static IReadOnlyList<string> PartKinds { get; } = ["body", "cockpit", "booster"];

    /// <summary>Where <paramref name="block" /> starts: a machine's, or a part's after the machines.</summary>
    public static int BlockAt(int block) => block < Machines ? block * BlockSize : 7940 + (block - Machines) * BlockSize;

    /// <summary>The rule a word's offset is under, or null (a pack keeps these words as they are).</summary>
    public static StatRule? RuleAt(int offset) => offset % 4 != 0
        ? null
        : All.FirstOrDefault((StatRule rule) => offset >= rule.At && offset < rule.At + (rule.Words * 4));

    /// <summary>The name of the word at <paramref name="offset" />, or null if nothing is checked there.</summary>
    public static string? WordName(int offset)
    {
        StatRule? rule = RuleAt(offset);
        if (rule is null)
        {
            return null;
        }

        // This is the word's index within its rule. Points go X, Y, Z for each point, so offset 96
        // is word 3 of Hover and is named Hover1X.
        int word = (offset - rule.At) / 4;
        return rule.Kind == StatWordKind.Points ? $"{rule.Name}{word / 3}{"XYZ"[word % 3]}" : rule.Name;
    }

    /// <summary>Where a named word is, or null if no rule has that name (the names are unique).</summary>
    public static int? OffsetOf(string name)
    {
        // Offset 0 has no rule, so the search starts at the first checked word. Unaligned offsets
        // are skipped because RuleAt gives null for them.
        for (int at = 4; at < BlockSize; at += 4)
        {
            if (string.Equals(WordName(at), name, StringComparison.Ordinal))
            {
                // The first match is returned, which is only the right one because the names are
                // unique.
                return at;
            }
        }

        return null;
    }

    /// <summary>What a block is called: its machine, or its part.</summary>
    public static string BlockName(int block) => block < Machines ? $"machine {block}" : $"{PartKinds[(block - Machines) / PartsOfAKind]} {(block - Machines) % PartsOfAKind}";

    /// <summary>What a check holds a number to, as it is shown and as it is read.</summary>
    public static string Text(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Why the word a pack has at an offset is not one it may post, or null if it is.
    ///
    /// A byte word's second byte must be at most the rule's high bound and its last two bytes 0.
    /// A number may not be a denormal, -0, an infinity or a NaN. A part's number must lie within
    /// the high bound of 0; a machine's must lie within the rule's bounds, and the Z of a hover
    /// point must be at least the rule's least Z from 0.
    /// </summary>
    public static string? Problem(int block, int offset, uint bits)
    {
        // Unchecked offsets throw here, so callers should ask RuleAt or WordName first.
        StatRule rule = RuleAt(offset) ?? throw new ArgumentOutOfRangeException(nameof(offset));
        if (rule is { Kind: StatWordKind.Bytes })
        {
            // The second byte is bits 16 to 23, counting the word as a big number. For Bytes48,
            // 0x00030000 passes, while 0x00040000 and 0x00030001 fail.
            return ((bits >> 16) & 0xFF) <= rule.High && (bits & 0xFFFF) == 0
                ? null
                : $"is {bits:X8}: the second byte is at most {Text(rule.High)} and the last two are 0";
        }

        uint exponent = (bits >> 23) & 0xFF;
        // +0 passes and -0 is refused, as with the code constants. The test runs before any number
        // is made, so NaN never reaches the comparisons below.
        if (bits != 0 && (exponent == 0 || exponent == 255))
        {
            return $"is the bits {bits:X8}, which is no number a pack may hold (a denormal, -0, an infinity or none at all)";
        }

        float value = BitConverter.UInt32BitsToSingle(bits);
        // A part's word is judged by its size alone. The sign and Low are ignored, so for Weight
        // -25000 and 25000 both pass.
        if (block >= Machines)
        {
            return (rule.Below ? Math.Abs(value) < rule.High : Math.Abs(value) <= rule.High)
                ? null
                : $"is {Number(value)}, and a part's value is {(rule.Below ? "less than" : "at most")} {Text(rule.High)} from 0";
        }

        // Word index mod 3 equal to 2 picks the Z words. Only Hover sets ZLeast, so Hover0Z at
        // 0.005 fails while Hover0X at 0.005 does not.
        if (rule.ZLeast != 0 && (offset - rule.At) / 4 % 3 == 2 && Math.Abs(value) < rule.ZLeast)
        {
            return $"is {Number(value)}, and a machine's hover point's Z is at least {Text(rule.ZLeast)} from 0";
        }

        // Below makes High an exclusive bound. BoostDuration may be just under 4.26 but not 4.26
        // itself.
        return value < rule.Low
            ? $"is {Number(value)}, and must be at least {Text(rule.Low)}"
            : (rule.Below ? value < rule.High : value <= rule.High)
                ? null
                : $"is {Number(value)}, and must be {(rule.Below ? "below" : "at most")} {Text(rule.High)}";
    }

    /// <summary>
    /// Whether a machine's word is outside the range that has been tried for it (0 up to the
    /// rule's tried value). Null for words nothing warns about.
    /// </summary>
    public static string? Caution(int block, int offset, uint bits)
    {
        float value = BitConverter.UInt32BitsToSingle(bits);
        // The range is written as a negated test so a NaN, which fails every comparison, is also
        // cautioned. Negative values are cautioned too, because the tried range starts at 0. Parts
        // and words without TriedTo give null.
        if (block < Machines && RuleAt(offset) is { TriedTo: float triedTo } && !(value >= 0 && value <= triedTo))
        {
            return $"is {Number(value)}, outside what has been tried (0 to {Text(triedTo)})";
        }

        return null;
    }

    /// <summary>What a number is posted as, at full precision.</summary>
    public static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>The checked words of a block, by offset.</summary>
    public static IReadOnlyList<StatRule> All { get; } =
    [
        new(4, StatWordKind.Number, "Weight", 1f, 25000f, false),
        new(8, StatWordKind.Number, "Acceleration", 0f, 7f, false),
        new(12, StatWordKind.Number, "MaxSpeed", 0f, 4f, false),
        new(16, StatWordKind.Number, "Grip1", 0f, 45f, false, TriedTo: 9f),
        new(20, StatWordKind.Number, "Grip3", 0f, 3.5f, false, TriedTo: 0.7f),
        new(24, StatWordKind.Number, "TurnTension", 0f, 2.2f, false, TriedTo: 0.45f),
        new(28, StatWordKind.Number, "DriftAcceleration", 0f, 19f, false, TriedTo: 4f),
        new(32, StatWordKind.Number, "TurnMovement", 0f, 2000f, false, TriedTo: 400f),
        new(36, StatWordKind.Number, "StrafeTurn", 0f, 1000f, false, TriedTo: 200f),
        new(40, StatWordKind.Number, "Strafe", 0f, 500f, false, TriedTo: 100f),
        new(44, StatWordKind.Number, "TurnReaction", 0f, 300f, false, TriedTo: 60f),
        new(48, StatWordKind.Number, "Grip2", 0f, 10f, false, TriedTo: 2f),
        new(52, StatWordKind.Number, "BoostStrength", 0.1f, 220f, false),
        new(56, StatWordKind.Number, "BoostDuration", 0f, 4.26f, true),
        new(60, StatWordKind.Number, "TurnDeceleration", 0f, 0.7f, false),
        new(64, StatWordKind.Number, "Drag", 0f, 0.15f, false),
        new(68, StatWordKind.Number, "Body", 0f, 13f, false),
        new(72, StatWordKind.Bytes, "Bytes48", 0f, 3f, false),
        new(76, StatWordKind.Number, "CameraReorienting", 0f, 19f, false),
        new(80, StatWordKind.Number, "CameraRepositioning", 0f, 15f, false),
        new(84, StatWordKind.Points, "Hover", -25f, 25f, false, 0.01f),
        new(132, StatWordKind.Points, "Wall", -25f, 25f, false),
    ];
}
