using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>The server picked the race's course from each player's vote. <see cref="Winner"/> is the
/// seat that voted it. <see cref="Votes"/> parallels <see cref="ServerMessage.Names"/>, so the lobby
/// can show who recommends what.</summary>
public sealed record CourseChosen(
    string MatchId,
    IReadOnlyList<int> Options,
    IReadOnlyList<int> Votes,
    int Winner,
    int Course) : ServerMessage;
