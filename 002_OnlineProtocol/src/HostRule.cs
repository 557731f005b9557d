using System;

namespace Online.Protocol;

/// <summary>One editable host rule.</summary>
/// <param name="Name">The stable machine name: part of the client's storage key.</param>
/// <param name="Label">The wording shown for the rule.</param>
/// <param name="Reach">How far the rule reaches: one racer alone, the racers together, or the server.</param>
/// <param name="Kind">The rule's value shape.</param>
/// <param name="Least">The smallest value the rule takes.</param>
/// <param name="Most">The largest value the rule takes.</param>
/// <param name="Step">The multiple the values step in, counted from <paramref name="Least"/>.</param>
/// <param name="Default">The value the rule starts at.</param>
public sealed record HostRule(
    string Name,
    string Label,
    RuleReach Reach,
    RuleKind Kind,
    int Least = 0,
    int Most = 0,
    int Step = 1,
    int Default = 0)
{
    /// <summary>Whether the rule takes this exact value. This is true even at zero for a <see cref="RuleKind.Delay"/>
    /// rule, where zero means nothing was sent.</summary>
    public bool Takes(int value) =>
        Kind == RuleKind.Delay && value == 0 || value >= Least && value <= Most && (value - Least) % Step == 0;

    /// <summary>The value the rule holds when offered <paramref name="value"/>. A <see cref="RuleKind.Delay"/>
    /// rule holds 0 for a value below its floor. Any other value is clamped to the range and rounded to the
    /// nearest <see cref="HostRule.Step"/>.</summary>
    public int Kept(int value) =>
        Kind == RuleKind.Delay && value < Least
            ? 0
            : Math.Min(Most, Least + ((Math.Clamp(value, Least, Most) - Least + Step / 2) / Step * Step));
}
