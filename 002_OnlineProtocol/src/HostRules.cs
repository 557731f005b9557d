using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>
/// The rules a host may set, in one place, so everything that presents or checks a value
/// speaks of the same number.
///
/// Reaching a rule through <see cref="HostRules.Named(string)"/> rather than a translation
/// table keeps the two sides from being able to drift apart: there is no second copy of the
/// names to fall out of step with, and a name this build does not know yields no rule.
/// </summary>
public static class HostRules
{
    /// One lobby rule the seat may change: the stored key, the seat's label, and where the
    /// value comes to rest.
    public static HostRule CourseSelect { get; } = new("course-select", "Course", RuleReach.Together, RuleKind.Course, 0, 0, 1, 0);
    /// <summary>
    /// The four trailing numbers are not described by code shown here, so only the order matters:
    /// every rule passes them in the same positions.
    /// </summary>
    public static HostRule CoursePool { get; } = new("course-pool", "Course pool", RuleReach.Together, RuleKind.Courses, 0, 0, 1, 0);
    /// <summary>
    /// Racers tops out at 30, matching RacerLive.Seats, so a full field fills every seat.
    /// </summary>
    public static HostRule Racers { get; } = new("racers", "Racers", RuleReach.Together, RuleKind.Number, 1, 30, 1, 30);
    public static HostRule Laps { get; } = new("laps", "Laps", RuleReach.Alone, RuleKind.Number, 0, 99, 1, 3);
    public static HostRule CpuLevel { get; } = new("cpu-level", "CPU level", RuleReach.Together, RuleKind.Number, 0, 3, 1, 3);
    public static HostRule CpuFill { get; } = new("cpu-fill", "CPU racers", RuleReach.Together, RuleKind.Choice, 0, 0, 1, 0);
    public static HostRule BoostStart { get; } = new("boost-start", "Boost from the start", RuleReach.Alone, RuleKind.Switch, 0, 1, 1, 0);
    public static HostRule Restore { get; } = new("restore", "Restore", RuleReach.Alone, RuleKind.Switch, 0, 1, 1, 0);
    public static HostRule FinishLimit { get; } = new("finish-limit", "Finish limit", RuleReach.Together, RuleKind.Number, 0, 600, 1, 90);
    /// <summary>
    /// The only rule whose third number is not 1, and whose others are multiples of 50.
    /// </summary>
    public static HostRule MinesReturn { get; } = new("mine-regen", "Mines return", RuleReach.Alone, RuleKind.Delay, 50, 5000, 50, 200);
    public static HostRule Machines { get; } = new("machines", "Machines", RuleReach.Together, RuleKind.Machines, 0, 0, 1, 0);
    public static HostRule MachineSetting { get; } = new("machine-setting", "Machine setting", RuleReach.Alone, RuleKind.Range, 0, 100, 1, 100);
    public static HostRule StatPack { get; } = new("stat-pack", "Stats", RuleReach.Alone, RuleKind.Pack, 0, 0, 1, 0);
    public static HostRule MixedPacks { get; } = new("mixed-packs", "Mixed packs", RuleReach.Together, RuleKind.Switch, 0, 1, 1, 0);

    /// <summary>
    /// Lobby entries default to RuleReach.Server unless a reach is passed, and are always
    /// RuleKind.Text with zeroed numbers.
    /// </summary>
    private static HostRule Lobby(string name, string label, RuleReach reach = RuleReach.Server) =>
        new(name, label, reach, RuleKind.Text, 0, 0, 1, 0);

    /// What this card offers a seat.
    public static IReadOnlyList<HostRule> All { get; } =
    [
        CourseSelect, CoursePool, Racers, Laps, CpuLevel, CpuFill,
        BoostStart, Restore, FinishLimit, MinesReturn, Machines, MachineSetting, StatPack, MixedPacks,
        Lobby("vote-seconds", "Course vote", RuleReach.Together),
        Lobby("choose-seconds", "Machine choice", RuleReach.Together),
        Lobby("voting-minimum", "Voting minimum", RuleReach.Together),
        Lobby("start-timeout", "Start timeout"),
        Lobby("ready-timeout", "Ready timeout"),
        Lobby("straggler-wait", "Straggler wait"),
        Lobby("latency-limit", "Latency limit"),
        new("together", "Builds together", RuleReach.Server, RuleKind.Text, 0, 0, 1, 0),
        new("relay-ceiling", "Relay ceiling", RuleReach.Server, RuleKind.Text, 0, 0, 1, 0),
    ];

    /// The rules that mean something different for each racer.
    public static IReadOnlyList<HostRule> Alone { get; } = [.. All.Where(r => r.Reach == RuleReach.Alone)];

    /// <summary>
    /// Returns null for an unknown name and the first match for a duplicate; matching is ordinal
    /// and case-sensitive, so "Laps" finds nothing.
    /// </summary>
    public static HostRule? Named(string name) => All.FirstOrDefault(r => r.Name == name);
}
