/*
 * Declares immutable records holding lobby, forming-match, race and relay state, where lobby and
 * race views nest RacerView lists.
 */
namespace Online.Protocol;

/// <summary>
/// Callers that omit the trailing parameters get Stage "forming", Racing 0 and null race, build and
/// builds.
/// </summary>
public sealed record LobbyView(
    string Id,
    IReadOnlyList<RacerView> Players,
    int Capacity,
    bool VotingOpen,
    int StartVotes,
    string Stage = "forming",
    string? RaceId = null,
    int Racing = 0,
    string? Build = null,
    IReadOnlyList<LobbyBuildView>? Builds = null);

public sealed record FormingMatchView(string Id, int Players, string Stage);

public sealed record RaceView(
    string Id,
    string Relay,
    string Region,
    int Course,
    string CourseName,
    int Laps,
    IReadOnlyList<RacerView> Players,
    int CpuRacers,
    DateTimeOffset Started,
    RaceSnapshot? Live = null);

/// <summary>
/// Races and Players must be passed but may be null; the rest default to null.
/// </summary>
public sealed record RelayView(
    string Id,
    string Region,
    int? Races,
    int? Players,
    int? MaxRaces = null,
    string? State = null,
    string? Address = null,
    string? Size = null,
    DateTimeOffset? IdleUntil = null,
    DateTimeOffset? AddressUntil = null,
    string? Error = null);
