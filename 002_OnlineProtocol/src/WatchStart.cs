using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>Where a spectator's stream of a lobby's races lives. Once on the relay the same
/// <see cref="LiveRace"/> and <see cref="RaceResult"/> frames arrive as for anyone else in the
/// lobby.</summary>
public sealed record WatchStart(
    string MatchId,
    RelayEndpoint Relay,
    string Token,
    int Seat,
    RaceSetup Setup) : ServerMessage;
