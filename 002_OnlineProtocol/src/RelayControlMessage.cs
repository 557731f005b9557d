using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Online.Protocol;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(RelayHello), "hello")]
[JsonDerivedType(typeof(RelayWelcome), "welcome")]
[JsonDerivedType(typeof(RelayRefused), "refused")]
[JsonDerivedType(typeof(CreateRace), "createRace")]
[JsonDerivedType(typeof(RelayStatus), "status")]
[JsonDerivedType(typeof(EndRelayRace), "endRace")]
[JsonDerivedType(typeof(EndRelaySeat), "endSeat")]
[JsonDerivedType(typeof(AddRelaySpectator), "addSpectator")]
[JsonDerivedType(typeof(SeatDesynced), "seatDesynced")]
public abstract record RelayControlMessage;

/// <summary>
/// Sent by a relay to introduce itself; it is answered with RelayWelcome or RelayRefused. MaxRaces
/// and Takes are optional, defaulting to 0 and null.
/// </summary>
public sealed record RelayHello(
    string Id,
    string Region,
    string Host,
    int Port,
    int Version,
    int RelayVersion,
    string Key,
    int MaxRaces = 0,
    IReadOnlyList<string>? Takes = null
) : RelayControlMessage;

public sealed record RelayWelcome(string Id) : RelayControlMessage;

public sealed record RelayRefused(string Code, string Message) : RelayControlMessage;

/// <summary>
/// Both timeouts are nullable, so null means the request sets no timeout of its own.
/// </summary>
public sealed record CreateRace(
    string MatchId,
    IReadOnlyList<RaceSeatToken> Seats,
    int? StartTimeoutMs = null,
    int? ReadyTimeoutMs = null
) : RelayControlMessage;

public sealed record RaceSeatToken(int Seat, string Token);

/// <summary>
/// Only Races and Players are required; every other field may be null when the relay leaves it out.
/// </summary>
public sealed record RelayStatus(
    int Races,
    int Players,
    IReadOnlyList<string>? Matches = null,
    IReadOnlyList<RaceDetail>? Details = null,
    IReadOnlyList<RelayIncident>? Incidents = null,
    double? Cpu = null,
    long? BytesOut = null,
    IReadOnlyList<string>? Over = null
) : RelayControlMessage;
