namespace Online.Protocol;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

/// <summary>A pack as it travels: a name, the bytes, and what the bytes hash to.</summary>
public sealed record StatPackWire(
    string Name, string Fingerprint, string Values);

/// <summary>What a peer may say of a pack it does not send: no values.</summary>
public sealed record StatPackName(
    string Name, string Fingerprint, string? Author = null);

/// <summary>
/// One value a car shows. <see cref="Bits"/> is the single precision float's bits, as the file holds;
/// <see cref="Value"/> reads them back.
/// </summary>
public readonly record struct StatEntry(int Block, int At, uint Bits)
{
    public float Value => BitConverter.UInt32BitsToSingle(Bits);

    public static StatEntry Of(int block, int at, float value) =>
        new(block, at, BitConverter.SingleToUInt32Bits(value));
}

/// <summary>
/// A set of numbers to give a car: words of the car data with their replacements, and optional constants.
/// </summary>
public sealed class StatPack
{
    /// <summary>The most a name may hold.</summary>
    public const int MostName = 40;

    private StatPack(string name, StatEntry[] entries, StatEntry[] constants, string? author)
    {
        Name = name;
        Entries = entries;
        Constants = constants;
        Author = author;
        // The fingerprint is computed once from the sorted arrays, so it must be set after every
        // set it hashes.
        Fingerprint = FingerprintOf(Bytes());
    }

    public string Name { get; }

    /// <summary>Who made it, if anyone says.</summary>
    public string? Author { get; }

    /// <summary>The words of the car data the pack changes, sorted by block and offset.</summary>
    public IReadOnlyList<StatEntry> Entries { get; }

    /// <summary>
    /// The optional constants the pack names, sorted by slot. <see cref="All"/> is the two sets together.
    /// </summary>
    public IReadOnlyList<StatEntry> Constants { get; }

    /// <summary>Every value the pack names, whichever set names it.</summary>
    public IEnumerable<StatEntry> All => Entries.Concat(Constants);

    /// <summary>SHA-1 of <see cref="Bytes"/> behind a leading 01, lower case hex.</summary>
    public string Fingerprint { get; }

    /// <summary>
    /// The allowed characters run from space to tilde, printable ASCII only. Space is allowed
    /// inside but not at either end.
    /// </summary>
    public static bool IsName(string? name) =>
        name is not null && name.Length is >= 1 and <= MostName
        && name[0] != ' ' && name[^1] != ' '
        && name.All(c => c is >= ' ' and <= '~');

    /// <summary>
    /// Builds a pack, or says why not. An author's name follows the same rules as the pack's.
    /// </summary>
    public static (StatPack Pack, string Why) Of(
        string name, IEnumerable<StatEntry> entries, string? author = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (!IsName(name))
            return (null!, $"A pack's name is 1 to {MostName} characters of plain ASCII, without a space at either end.");

        if (author is not null && !IsName(author))
            return (null!, $"A pack's author is 1 to {MostName} characters of plain ASCII, without a space at either end.");

        // Sorted by address, so two spins of a pack's bytes hash alike. Every constant's entry
        // sorts after entries 0 through 115 of the car data, whatever block it is for.
        StatEntry[] kept = entries.OrderBy(e => e.Block).ThenBy(e => e.At).ToArray();
        if (kept.Length == 0) return (null!, "The pack holds no value.");
        // Block 240 holds the constants. It is above every car data block (0-115), so after
        // sorting the constants come last, as Bytes and the wire expect.
        var constants = kept.Where(e => e.Block == StatPackConstants.Block).ToArray();
        var settings = kept.Where(e => e.Block != StatPackConstants.Block).ToArray();
        // The sort puts a repeated slot right after its twin, so comparing neighbours finds every
        // duplicate.
        for (int i = 1; i < constants.Length; i++)
            if (constants[i - 1].At == constants[i].At)
            {
                int slot = constants[i].At;
                // Only slots 0 to 4 have names to show; any other slot is reported by number.
                string which = slot is >= 0 and < StatPackConstants.SlotCount ? StatPackConstants.All[slot].Name : $"of slot {slot}";
                return (null!, $"The constant {which} is there twice.");
            }

        string? bad = StatPackConstants.ProblemOf(constants);
        if (bad is not null) return (null!, bad);

        for (int i = 0; i < settings.Length; i++)
        {
            (int block, int at, uint value) = settings[i];
            if (block is < 0 or >= StatPackRules.Blocks) return (null!, $"Block {block} is none of the car data's 116.");
            string blockName = StatPackRules.BlockName(block);
            if (at == 0) return (null!, $"{blockName}: word 0 is the place of its name, and a pack changes no name.");

            string? word = StatPackRules.WordName(at);
            if (word is null) return (null!, $"{blockName}: no word a pack may change is at offset 0x{at:X2}.");

            // Same neighbour check for car data words, relying on the sort by block and then
            // offset.
            if (i > 0 && settings[i - 1].Block == block && settings[i - 1].At == at)
                return (null!, $"{blockName} {word} is there twice.");

            string? why = StatPackRules.Problem(block, at, value);
            if (why is not null) return (null!, $"{blockName} {word} {why}.");
        }

        return (new StatPack(name, settings, constants, author), null!);
    }

    /// <summary>
    /// One sentence for each of the pack's car data values that <see cref="StatPackRules.Caution"/>
    /// flags as outside what has been tried. These are warnings, not problems.
    /// </summary>
    public IReadOnlyList<string> Untried
    {
        get
        {
            return [.. from e in Entries
                       let caution = StatPackRules.Caution(e.Block, e.At, e.Bits)
                       where caution is not null
                       select $"{StatPackRules.BlockName(e.Block)} {StatPackRules.WordName(e.At)} {caution}."];
        }
    }

    /// <summary>
    /// <see cref="Untried"/> as a card's lines, at most <paramref name="shown"/> of them after the heading.
    /// Empty when nothing in the pack is untried.
    /// </summary>
    public IReadOnlyList<string> UntriedWarning(int shown = 10)
    {
        IReadOnlyList<string> untried = Untried;
        // No untried values gives no heading at all, not a heading with nothing under it.
        if (untried.Count == 0) return Array.Empty<string>();

        var lines = new List<string>
        {
            $"warning: {untried.Count} of the pack's values {(untried.Count == 1 ? "is" : "are")} outside what has been tried. The game takes them; nobody has raced them:",
        };
        lines.AddRange(untried.Take(shown).Select(sentence => "  " + sentence));
        // With 13 untried and shown at 10, this adds "and 3 more."
        if (untried.Count > shown) lines.Add($"  and {untried.Count - shown} more.");
        return lines;
    }

    /// <summary>
    /// The values, six bytes each in order: the block, the offset, and the word's bits big-endian.
    /// <see cref="Fingerprint"/> hashes this.
    /// </summary>
    public byte[] Bytes()
    {
        const int bytesEach = 6;
        var entries = All.ToArray();
        byte[] bytes = new byte[entries.Length * bytesEach];
        for (int i = 0; i < entries.Length; i++)
        {
            // The block is at most 115, or 240 for constants, so it fits in one byte.
            bytes[i * bytesEach] = (byte)entries[i].Block;
            bytes[i * bytesEach + 1] = (byte)entries[i].At;
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i * bytesEach + 2), entries[i].Bits);
        }
        return bytes;
    }

    private static string FingerprintOf(byte[] values)
    {
        const byte Version = 1;
        // The leading version byte is part of the hashed input, so changing it changes every
        // fingerprint.
        byte[] cover = [Version, .. values];
        return Convert.ToHexStringLower(SHA1.HashData(cover));
    }

    public StatPackWire ToWire() => new(Name, Fingerprint, Convert.ToBase64String(Bytes()));

    /// <summary>Reads a pack back from the wire, or says why it cannot.</summary>
    public static (StatPack Pack, string Why) FromWire(StatPackWire wire)
    {
        ArgumentNullException.ThrowIfNull(wire);
        const int bytesEach = 6;
        // The buffer holds the largest pack that can exist: 5104 car data words plus every
        // constant slot, six bytes each.
        byte[] bytes = new byte[(StatPackRules.MostEntries + StatPackConstants.Slots) * bytesEach];
        string? text = wire.Values;
        // Text longer than the base64 form of a full buffer is refused before decoding. Six bytes
        // encode to 8 characters.
        if (text is null || text.Length == 0 || text.Length > (bytes.Length + 2) / 3 * 4
            || !Convert.TryFromBase64String(text, bytes, out int written)
            || !string.Equals(Convert.ToBase64String(bytes, 0, written), text, StringComparison.Ordinal))
            return (null!, "The pack's values are not base64, or are more than the whole car data.");

        // Values must be whole entries; 12 bytes are 2 entries and 13 are refused.
        if (written == 0 || written % bytesEach != 0)
            return (null!, $"The pack's values are {written} bytes, which is not whole entries of {bytesEach}.");

        var entries = new StatEntry[written / bytesEach];
        for (int i = 0; i < entries.Length; i++)
        {
            Span<byte> entry = bytes.AsSpan(i * bytesEach, bytesEach);
            entries[i] = new StatEntry(entry[0], entry[1], BinaryPrimitives.ReadUInt32BigEndian(entry[2..]));
            // Of would sort the entries anyway. Refusing disorder here means the bytes that were
            // sent are the ones that get re-encoded and hashed.
            if (i > 0 && (entries[i - 1].Block, entries[i - 1].At).CompareTo((entries[i].Block, entries[i].At)) > 0)
                return (null!, $"The pack's entry {i} is out of order.");
        }

        (StatPack pack, string why) = Of(wire.Name, entries);
        // The fingerprint is recomputed from the values; a pack that claims a different one is
        // refused even though its values pass every check.
        return pack is not null && !string.Equals(pack.Fingerprint, wire.Fingerprint, StringComparison.Ordinal)
            ? (null!, $"The pack's values have the fingerprint {pack.Fingerprint}, and it says another.")
            : (pack!, why);
    }
}
