using System.Collections.Generic;
using System.Linq;

namespace Online.Protocol;

/// <summary>One custom machine. It is a set of part numbers for the body, cockpit and booster, a pilot, and
/// an optional gear colour per part.</summary>
/// <param name="Body">The body, <see cref="CustomMachine.Bodies"/> up to <see cref="CustomMachine.Cockpits"/> (0-24).</param>
/// <param name="Cockpit">The cockpit, <see cref="CustomMachine.Cockpits"/> up to <see cref="CustomMachine.Boosters"/> (25-49).</param>
/// <param name="Booster">The booster, <see cref="CustomMachine.Boosters"/> up to <see cref="CustomMachine.Parts"/> (50-74).</param>
/// <param name="Pilot">The pilot, 0-<see cref="CustomMachine.LastPilot"/>.</param>
/// <param name="Colors">Three gear colours, each <c>0</c> or a colour whose lowest byte is <c>1</c>. Null means
/// no colours.</param>
public sealed record CustomMachine(int Body, int Cockpit, int Booster, int Pilot, IReadOnlyList<uint>? Colors = null)
{
    /// <summary>The bounds of the part ranges. Bodies start at <see cref="Bodies"/>, cockpits at
    /// <see cref="Cockpits"/>, boosters at <see cref="Boosters"/>, and all parts end before
    /// <see cref="Parts"/>.</summary>
    public const int Bodies = 0, Cockpits = 25, Boosters = Cockpits * 2, Parts = Cockpits * 3;

    /// <summary>The highest pilot id a custom machine accepts.</summary>
    public const int LastPilot = 40;

    /// <summary>What makes the machine refused, or <c>null</c> for a valid machine. Each part must be in its
    /// range and the pilot one of the 41. There must be no colours or exactly three, each <c>0</c> or with a
    /// lowest byte of <c>1</c>.</summary>
    /// <returns>What makes the machine refused, or <c>null</c>.</returns>
    public string? Problem()
    {
        // The checks run in order, and the first failure is the only one reported. Each part range
        // is half-open, so 25 fails as a body but passes as a cockpit.
        if (Body is < Bodies or >= Cockpits) return "the body is not one of the 25 bodies (0-24)";
        if (Cockpit is < Cockpits or >= Boosters) return "the cockpit is not one of the 25 cockpits (25-49)";
        if (Booster is < Boosters or >= Parts) return "the booster is not one of the 25 boosters (50-74)";
        // The pilot bound is inclusive, which makes 0-40 the 41 accepted pilots.
        if (Pilot is < 0 or > LastPilot) return "the pilot is not one of the 41 (0-40)";
        // A null list passes. A list of any length other than three fails, and that includes an
        // empty list. In a three-colour list, 0 passes, 0x12345601 passes, and 0x12345602 fails
        // because only the lowest byte is compared with 1.
        return Colors is null or { Count: 3 }
            ? Colors?.Any(static c => c != 0 && (c & 0xff) != 1) == true ? "a colour's last byte is not the paint slot (1): it would paint nothing" : null
            : "three colours, one a part, or none";
    }

    /// <summary>The machine unless <see cref="CustomMachine.Problem"/> refuses it.</summary>
    public static CustomMachine? Checked(CustomMachine? machine) => machine?.Problem() is null ? machine : null;
}
