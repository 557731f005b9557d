/*
 * Checks StatPack from end to end. Of sorts the given entries into machine entries and block-240
 * constants, refuses bad names, authors and values with a reason, and the pack writes itself as
 * 6-byte entries fingerprinted with SHA-1. FromWire must restore an equal pack and refuse a
 * changed fingerprint, a reordering, bad base64 or a length that is not a whole number of entries.
 * Of and FromWire both return a pack together with a reason, and the reason is null on success.
 * The last tests fix the word and block lookups, the bounds and cautions in StatPackRules, and the
 * two-word SpeedCap in StatPackConstants.
 */
using System.Security.Cryptography;

namespace Online.Protocol.Tests;

public class StatPackTests
{
    /// <summary>
    /// Values mixes constants, given out of order and partly as raw words, with machine and body
    /// entries. Slots 1 and 2 are the two words of SpeedCap.
    /// </summary>
    private static readonly StatEntry[] Values =
    [
        new(240, 2, 0), new(240, 1, 0x40C38300), StatEntry.Of(240, 0, 0.5f),
        StatEntry.Of(41, 4, -25000f), StatEntry.Of(1, 16, 20f), StatEntry.Of(0, 8, 5f),
    ];

    /// <summary>
    /// Returns only the reason a pack named "Pack" is refused, or null if it is accepted.
    /// </summary>
    private static string Why(params StatEntry[] entries) => StatPack.Of("Pack", entries).Why;

    [Fact]
    public void StatPack_TravelsWithItsFingerprint()
    {
        (StatPack pack, string why) = StatPack.Of("Fast Pack", Values, "Someone");

        Assert.Null(why);
        // Entries come back sorted by block and constants by slot, whatever the input order.
        Assert.Equal([StatEntry.Of(0, 8, 5f), StatEntry.Of(1, 16, 20f), StatEntry.Of(41, 4, -25000f)], pack.Entries);
        Assert.Equal([StatEntry.Of(240, 0, 0.5f), new(240, 1, 0x40C38300), new(240, 2, 0)], pack.Constants);
        // Each entry is six bytes: a block byte, an offset byte and the value big-endian, so block
        // 0, offset 8 and 5f become 00 08 40A00000.
        Assert.Equal("000840A00000", Convert.ToHexString(pack.Bytes()[..6]));
        // The fingerprint is the lowercase hex SHA-1 of a single 1 byte followed by the pack's
        // bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData([1, .. pack.Bytes()])), pack.Fingerprint);

        StatPackWire wire = pack.ToWire();
        (StatPack back, string backWhy) = StatPack.FromWire(wire);

        Assert.Null(backWhy);
        Assert.Equal(pack.Fingerprint, back.Fingerprint);
        Assert.Equal(pack.All, back.All);
        Assert.Equal("Fast Pack", back.Name);
    }

    [Fact]
    public void FromWire_RefusesChangedOrDisorderedValues()
    {
        StatPackWire wire = StatPack.Of("Pack", Values).Pack.ToWire();
        byte[] bytes = Convert.FromBase64String(wire.Values);
        // This swaps the first two 6-byte entries, so the pack is no longer in sorted order.
        byte[] swapped = [.. bytes[6..12], .. bytes[..6], .. bytes[12..]];

        // Forty zeros is a well-formed fingerprint that does not match, so FromWire is refused by
        // the comparison and not by the format.
        Assert.Contains("it says another", StatPack.FromWire(wire with { Fingerprint = new string('0', 40) }).Why);
        Assert.Contains("entry 1 is out of order", StatPack.FromWire(wire with { Values = Convert.ToBase64String(swapped) }).Why);
        Assert.Contains("not base64", StatPack.FromWire(wire with { Values = "%%" }).Why);
        // Thirteen bytes is not a whole number of entries, so both the reason and a null Pack are
        // checked.
        Assert.Contains("13 bytes", StatPack.FromWire(wire with { Values = Convert.ToBase64String(bytes[..13]) }).Why);
        Assert.Null(StatPack.FromWire(wire with { Values = Convert.ToBase64String(bytes[..13]) }).Pack);
    }

    [Fact]
    public void UntriedWarning_ListsValuesPastWhatHasBeenTried()
    {
        StatPack pack = StatPack.Of("Pack", Values).Pack;

        // Only machine 1's Grip1 at 20 lies outside the tried 0 to 9; the body entry at offset 16
        // is not listed.
        Assert.Equal(["machine 1 Grip1 is 20, outside what has been tried (0 to 9)."], pack.Untried);
        // UntriedWarning(n) gives a header, at most n value lines and then an "and k more" line.
        // With no argument it lists them, and with nothing untried it returns an empty list, not a
        // lone header.
        Assert.Equal(
            ["warning: 1 of the pack's values is outside what has been tried. The game takes them; nobody has raced them:",
             "  and 1 more."], pack.UntriedWarning(0));
        Assert.Equal("  machine 1 Grip1 is 20, outside what has been tried (0 to 9).", pack.UntriedWarning()[1]);
        Assert.Empty(StatPack.Of("Pack", [StatEntry.Of(0, 8, 5f)]).Pack.UntriedWarning());
    }

    [Fact]
    public void Of_SaysWhyAPackIsRefused()
    {
        // A leading space breaks the name rule and a non-ASCII author is refused.
        Assert.StartsWith("A pack's name is 1 to 40", StatPack.Of(" Pack", Values).Why);
        Assert.StartsWith("A pack's author", StatPack.Of("Pack", Values, "é").Why);
        Assert.Equal("The pack holds no value.", Why());
        // Blocks 0 to 115 are car data and block 240 holds constants. Word 0 of a machine holds
        // its name, and a booster block has no changeable word at offset 0x02.
        Assert.Equal("Block 116 is none of the car data's 116.", Why(StatEntry.Of(116, 8, 1f)));
        Assert.StartsWith("machine 0: word 0 is the place of its name", Why(StatEntry.Of(0, 0, 1f)));
        Assert.StartsWith("booster 24: no word a pack may change is at offset 0x02", Why(StatEntry.Of(115, 2, 1f)));
        Assert.Equal("machine 0 Acceleration is there twice.", Why(StatEntry.Of(0, 8, 1f), StatEntry.Of(0, 8, 2f)));
        // Duplicates and bounds are checked on each entry, and both values in the messages come
        // from the entry and its limit.
        Assert.Equal("machine 0 Acceleration is 8, and must be at most 7.", Why(StatEntry.Of(0, 8, 8f)));
        Assert.Equal("The constant BoostEnergyUse is there twice.", Why(StatEntry.Of(240, 0, 1f), StatEntry.Of(240, 0, 1f)));
        // SpeedCap fills two slots, so giving only one of them is refused. Slot 7 lies past the
        // game's constants.
        Assert.Equal("The constant SpeedCap is a 64-bit number, and the pack holds one of its two words.", Why(new StatEntry(240, 1, 0x40C38300)));
        Assert.Equal("The constant BoostEnergyUse is 2, and must be at most 1.7.", Why(StatEntry.Of(240, 0, 2f)));
        Assert.Equal("No code constant a pack may change is at slot 7: the game has 5.", Why(StatEntry.Of(240, 7, 2f)));
    }

    [Fact]
    public void StatPackRules_NameTheWordsAndHoldThemToTheirBounds()
    {
        // WordName and OffsetOf are inverses, and offset 178 has no name. BlockAt gives a block's
        // byte offset: 360 for block 2 and 8120 for block 42.
        Assert.Equal("Hover1X", StatPackRules.WordName(96));
        Assert.Equal(96, StatPackRules.OffsetOf("Hover1X"));
        Assert.Equal(12, StatPackRules.OffsetOf("MaxSpeed"));
        Assert.Null(StatPackRules.OffsetOf("Speed"));
        Assert.Null(StatPackRules.WordName(178));
        Assert.Equal("body 0", StatPackRules.BlockName(41));
        Assert.Equal("booster 24", StatPackRules.BlockName(115));
        Assert.Equal(360, StatPackRules.BlockAt(2));
        Assert.Equal(7940 + 180, StatPackRules.BlockAt(42));

        // Offset 72 is checked on its raw bits: 0x00030000 passes, while 0x00040000 and 0x00030001
        // fail.
        Assert.Null(StatPackRules.Problem(0, 72, 0x00030000));
        Assert.NotNull(StatPackRules.Problem(0, 72, 0x00040000));
        Assert.NotNull(StatPackRules.Problem(0, 72, 0x00030001));
        // Negative zero and NaN are refused as raw words even where a plain number would pass.
        Assert.NotNull(StatPackRules.Problem(0, 8, 0x80000000));    // -0
        Assert.NotNull(StatPackRules.Problem(0, 8, 0x7FC00000));    // NaN
        // The same word and value, -25000 at offset 4, passes for body 0 and fails for machine 0,
        // so bounds depend on the kind of block.
        Assert.Null(StatPackRules.Problem(41, 4, BitConverter.SingleToUInt32Bits(-25000f)));
        Assert.NotNull(StatPackRules.Problem(0, 4, BitConverter.SingleToUInt32Bits(-25000f)));
        // This bound is strict, so the limit itself is refused.
        Assert.Equal("is 4.26, and must be below 4.26", StatPackRules.Problem(0, 56, BitConverter.SingleToUInt32Bits(4.26f)));
        Assert.NotNull(StatPackRules.Problem(0, 92, BitConverter.SingleToUInt32Bits(0.005f)));   // Hover0Z
        Assert.Null(StatPackRules.Problem(0, 84, BitConverter.SingleToUInt32Bits(0.005f)));      // Hover0X

        // Caution is the softer check behind Untried. NaN and -1 at Grip1 warn, 9 does not, and
        // body 0 at 20 does not.
        Assert.NotNull(StatPackRules.Caution(0, 16, 0x7FC00000));
        Assert.NotNull(StatPackRules.Caution(0, 16, BitConverter.SingleToUInt32Bits(-1f)));
        Assert.Null(StatPackRules.Caution(0, 16, BitConverter.SingleToUInt32Bits(9f)));
        Assert.Null(StatPackRules.Caution(41, 16, BitConverter.SingleToUInt32Bits(20f)));
    }

    [Fact]
    public void StatPackConstants_ReadAndCheckBothWordsOfTheSpeedCap()
    {
        StatConstant cap = StatPackConstants.Named("SpeedCap");

        Assert.Equal(1, cap.Slot);
        Assert.Null(StatPackConstants.Named("DashPlate"));
        // Value reads the word as the high half of a double with a zero low half, so 0x40C38800
        // gives 10000.
        Assert.Equal(10000, StatPackConstants.Value(cap, 0x40C38800));
        Assert.Equal("0.1", StatPackConstants.Text(StatPackConstants.All[0], BitConverter.SingleToUInt32Bits(0.1f)));
        // A pair of words forming double.MaxValue is shown as "none". A float just above one third
        // is rounded to four decimals.
        Assert.Equal("none", StatPackConstants.Shown(cap, 0x7FEFFFFF, 0xFFFFFFFF));
        Assert.Equal("0.3333", StatPackConstants.Shown(StatPackConstants.All[0], 0x3EAAAAAB));
        // 0x408F3800 as a high word is 999, below SpeedCap's minimum of 1000. Slot 2, the low
        // word, accepts any bits, but infinity in slot 1 is refused.
        Assert.Equal("is 999, and must be at least 1000", StatPackConstants.Problem(1, 0x408F3800));
        Assert.Null(StatPackConstants.Problem(2, 0xFFFFFFFF));
        Assert.NotNull(StatPackConstants.Problem(1, 0x7FF00000));      // infinity
        // A pack holding only SpeedCap's second word is refused by ProblemOf, just as one holding
        // only its first is.
        Assert.StartsWith("The constant SpeedCap is a 64-bit", StatPackConstants.ProblemOf([new StatEntry(240, 2, 0)]));
        // Described joins slots 1 and 2 into one value, 9990, and pairs each constant with its
        // text.
        Assert.Equal([(cap, "9990"), (StatPackConstants.All[4], "30")], StatPackConstants.Described(
            [new StatEntry(240, 1, 0x40C38300), new StatEntry(240, 2, 0), new StatEntry(240, 4, 0x41F00000)]));
    }
}
