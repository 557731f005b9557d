namespace Online.Protocol;

/// <summary>Asks the winner of the course vote to pick their machine from this list within
/// <see cref="DurationMs"/>.</summary>
public sealed record ChooseMachine(
    string MatchId,
    int Course,
    IReadOnlyList<int> Machines,
    int DurationMs) : ServerMessage;
