using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>Everyone's lockstep state. <see cref="RaceSnapshot.Frame"/> is the shared clock;
/// <see cref="RaceSnapshot.Racers"/> is indexed by seat.</summary>
public sealed record LiveRace(string MatchId, RaceSnapshot Snapshot) : ServerMessage;
