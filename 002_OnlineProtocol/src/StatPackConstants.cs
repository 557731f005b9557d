namespace Online.Protocol;

using System.Globalization;

/// <summary>
/// A constant in the game's code that a stat pack may change: its slot, its stock bits and the
/// bounds its value must stay within.
/// </summary>
public sealed record StatConstant(int Slot, string Name, StatConstantKind Kind, uint Stock,
                                  double Low, double High, string What);

/// <summary>
/// The code constants a stat pack may change: five slots, the 64-bit speed cap taking two of them
/// (its high word, then its low word).
/// </summary>
public static class StatPackConstants
{
    /// <summary>The block a pack's constants are given under, above every block of the car data.</summary>
    public const int Block = 240;

    /// <summary>How many constant slots there are.</summary>
    public const int SlotCount = 5;

    /// <summary>How many constant slots there are (a property, so code that prefers one reads it).</summary>
    public static int Slots => SlotCount;

    /// <summary>The constant with this name (a 64-bit one's high word), or null.</summary>
    public static StatConstant Named(string name) => All.FirstOrDefault(
        (StatConstant c) => c.Kind != StatConstantKind.Number64Low && string.Equals(c.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// What a constant's bits are: a 32-bit one's four bytes, or the two halves of its 64-bit
    /// number (its high word in <paramref name="bits" />, its low word in <paramref name="lowBits" />).
    /// </summary>
    public static double Value(StatConstant constant, uint bits, uint lowBits = 0)
    {
        // A 32-bit constant ignores lowBits. A 64-bit one joins its words high first, so the high
        // word's stock 0x40C38300 with a low word of 0 reads as 10000.
        ArgumentNullException.ThrowIfNull(constant);
        return constant.Kind == StatConstantKind.Number32
            ? BitConverter.UInt32BitsToSingle(bits)
            : BitConverter.UInt64BitsToDouble(((ulong)bits << 32) | lowBits);
    }

    /// <summary>What a constant's bits are, at full precision, so reading it back is no worse than writing it.</summary>
    public static string Text(StatConstant constant, uint bits, uint lowBits = 0)
    {
        ArgumentNullException.ThrowIfNull(constant);
        // A 32-bit value is printed as a float. Widening it to double first would print the binary
        // tail, so 0.1f would come out as 0.100000001490116 instead of 0.1.
        return constant.Kind == StatConstantKind.Number32
            ? BitConverter.UInt32BitsToSingle(bits).ToString("R", CultureInfo.InvariantCulture)
            : Value(constant, bits, lowBits).ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// What a constant is worth, for showing: "none" for a 64-bit constant at the largest double,
    /// otherwise the number to four decimals.
    /// </summary>
    public static string Shown(StatConstant constant, uint bits, uint lowBits = 0)
    {
        ArgumentNullException.ThrowIfNull(constant);
        double value = Value(constant, bits, lowBits);
        // Only the high word's entry compares with double.MaxValue, the bound SpeedCap's high word
        // allows. A 32-bit value widened to double can never reach it.
        return constant.Kind == StatConstantKind.Number64High && value == double.MaxValue
            ? "none"
            : value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Why the number a pack has at a constant's slot is not one a pack may post, or null if it is:
    /// a denormal, -0, an infinity or a NaN is refused outright, and any other value must lie within
    /// the constant's bounds. A 64-bit constant's low word is checked with its high word.
    /// </summary>
    public static string? Problem(int slot, uint bits, uint lowBits = 0)
    {
        StatConstant constant = All[slot];
        if (constant.Kind == StatConstantKind.Number64Low)
        {
            // A low word says nothing alone. It is checked as part of its high word's number, so
            // here it always passes.
            return null;
        }

        bool narrow = constant.Kind == StatConstantKind.Number32;
        // For a 64-bit constant the high word is the upper 32 bits, matching the order Value joins
        // them in.
        ulong wide = narrow ? (ulong)bits : ((ulong)bits << 32) | lowBits;
        // These are the IEEE exponent fields: 8 bits after the 23-bit float fraction, 11 bits
        // after the 52-bit double fraction.
        ulong exponent = narrow ? (wide >> 23) & 0xFF : (wide >> 52) & 0x7FF;
        ulong all = narrow ? 0xFFul : 0x7FFul;

        // Plain +0 (all bits clear) is let through. -0 has only the sign bit set, so its exponent
        // is 0 and it is refused along with the denormals. An all-ones exponent is an infinity or
        // a NaN.
        if (wide != 0 && (exponent == 0 || exponent == all))
        {
            string spelled = narrow ? bits.ToString("X8", CultureInfo.InvariantCulture) : wide.ToString("X16", CultureInfo.InvariantCulture);
            return $"is the bits {spelled}, which is no number a pack may hold (a denormal, -0, an infinity or none at all)";
        }

        // Only finite, normal numbers or +0 get here, so the comparisons with Low and High are
        // ordinary ones.
        double value = Value(constant, bits, lowBits);
        string number = Text(constant, bits, lowBits);
        if (value < constant.Low)
        {
            return $"is {number}, and must be at least {Number(constant.Low)}";
        }

        return value > constant.High ? $"is {number}, and must be at most {Number(constant.High)}" : null;
    }

    /// <summary>
    /// Why these entries are not a pack's constants, or null if they are: every slot must exist,
    /// a 64-bit constant must be given as both of its words, one after the other, and each value
    /// must pass <see cref="Problem" />.
    ///
    /// <paramref name="constants" /> is in slot order.
    /// </summary>
    public static string? ProblemOf(IReadOnlyList<StatEntry> constants)
    {
        ArgumentNullException.ThrowIfNull(constants);

        for (int i = 0; i < constants.Count; i++)
        {
            StatEntry entry = constants[i];
            // Checked before indexing All, so a bad slot gives a message rather than an exception.
            if (entry.At < 0 || entry.At >= Slots)
            {
                return $"No code constant a pack may change is at slot {entry.At}: the game has {Slots}.";
            }

            StatConstant constant = All[entry.At];
            bool high = constant.Kind == StatConstantKind.Number64High;
            // A high word must be followed at once by the next slot's entry. A low word must
            // directly follow the entry for the slot before it. The rule only holds if the list
            // really is in slot order.
            bool holdsIt = high
                ? i + 1 < constants.Count && constants[i + 1].At == entry.At + 1
                : constant.Kind != StatConstantKind.Number64Low || (i > 0 && constants[i - 1].At + 1 == entry.At);
            // With SpeedCap in slots 1 and 2, a list holding slot 1 then slot 3, or slot 2 alone,
            // fails here.
            if (!holdsIt)
            {
                return $"The constant {constant.Name} is a 64-bit number, and the pack holds one of its two words.";
            }

            // The low word's bits are passed only for a high word. Its own turn ends with the null
            // from Problem.
            string? problem = Problem(entry.At, entry.Bits, high ? constants[i + 1].Bits : 0);
            if (problem is not null)
            {
                return $"The constant {constant.Name} {problem}.";
            }
        }

        return null;
    }

    /// <summary>
    /// What a pack's constants are worth, for a dialogue to ask about.
    ///
    /// <paramref name="constants" /> is in slot order; a 64-bit constant is shown once, from its
    /// high word and the entry after it.
    /// </summary>
    public static IReadOnlyList<(StatConstant Constant, string Shown)> Described(IReadOnlyList<StatEntry> constants)
    {
        ArgumentNullException.ThrowIfNull(constants);

        var described = new List<(StatConstant Constant, string Shown)>();
        for (int i = 0; i < constants.Count; i++)
        {
            // The slots are not range-checked here, so callers are expected to have run ProblemOf
            // first.
            StatConstant constant = All[constants[i].At];
            if (constant.Kind == StatConstantKind.Number64Low)
            {
                continue;
            }

            // If the list ends right after a high word, the low word is taken as 0 rather than
            // failing.
            uint lowBits = constant.Kind == StatConstantKind.Number64High && i + 1 < constants.Count
                ? constants[i + 1].Bits
                : 0;
            described.Add((constant, Shown(constant, constants[i].Bits, lowBits)));
        }

        return described;
    }

    /// <summary>The stock constants, with what each is worth.</summary>
    public static IReadOnlyList<StatConstant> All { get; } =
    [
        new(0, "BoostEnergyUse", StatConstantKind.Number32, 0x3E2AAAAB, 0.0, 1.7, "Boost energy"),
        new(1, "SpeedCap", StatConstantKind.Number64High, 0x40C38300, 1000.0, double.MaxValue, "Speed cap"),
        new(2, "SpeedCap", StatConstantKind.Number64Low, 0x00000000, 0.0, 0.0, "Speed cap"),
        new(3, "DashPlateBase", StatConstantKind.Number32, 0x00000000, 0.0, 60.0, "Dash plate base"),
        new(4, "DashPlateScale", StatConstantKind.Number32, 0x41F00000, 0.0, 45.0, "Dash plate scale"),
    ];

    /// <summary>
    /// "R" prints a bound so that it reads back as the same double.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
