using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Online.Protocol;

/// <summary>One roster row: PlayerId for a human, PlayerId=null for a CPU.</summary>
public sealed record SeatSetup(
    int Seat, string? PlayerId, string Name,
    int Machine, Rgb Color, int Setting = 50, int? StockColor = null,
    CustomMachine? Custom = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Pack = null)
{
    /// <summary>
    /// A seat is a CPU exactly when PlayerId is null, so a human row must always carry a non-null
    /// PlayerId or it will be treated as computer-driven.
    /// </summary>
    public bool Cpu => PlayerId is null;
}

/// <summary>Everything a seat needs to build its view of a race, byte-identical everywhere.
/// Course is the final pick; Seats.Length = roster length.</summary>
public sealed record RaceSetup(
    int Course, int Laps,
    IReadOnlyList<SeatSetup> Seats,
    uint ShuffleSeed, // panel deck shuffle
    uint CpuSeed,     // CPU steering AND mine-drop gaps
    RaceRules Rules = null!, // host's window rules
    StatPackWire Stats = null!,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<StatPackWire> Packs = null!)
{
    public const int MostSeatPacks = 4;
}

/// <summary>
/// Every field has a default, so a RaceSetup built without explicit rules gets CPU level 3, no
/// start boost, no restore, untimed finish and zero mine regen.
/// </summary>
public sealed record RaceRules(
    int CpuLevel = 3,
    bool BoostFromStart = false,
    bool Restore = false,
    int FinishLimitSeconds = 0, // 0 = untimed
    int MineRegenMs = 0);

/// <summary>
/// FixedCourse is meaningful only when CourseSelect is Fixed.
/// </summary>
public sealed record ServerRules(
    int Laps,
    int Racers,
    CpuFillMode CpuFill,
    CourseSelectMode CourseSelect,
    int? FixedCourse, // when CourseSelect == Fixed; null otherwise
    IReadOnlyList<int> AllowedMachines,
    SettingRange MachineSetting,
    RaceRules Race,
    bool PasswordRequired);
