using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>A peer stopped simulating before the race finished; everyone trashes this race rather
/// than let the rest carry on around a seat that is frozen.</summary>
public sealed record RaceDesynced(string MatchId) : ServerMessage;
