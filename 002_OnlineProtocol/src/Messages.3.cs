using System;
using System.Collections.Generic;

namespace Online.Protocol;

/// <summary>
/// Not a ServerMessage, unlike the records below.
/// </summary>
public sealed record RecentNotice(string Id, string Level, string Text, DateTimeOffset Time);

public sealed record MeasureRelays(
    string MatchId,
    IReadOnlyList<RelayEndpoint> Relays,
    int TimeoutMs) : ServerMessage;

public sealed record MatchStart(
    string MatchId,
    RelayEndpoint Relay,
    string Token,
    int Seat,
    RaceSetup Setup,
    bool ReportLive = false) : ServerMessage;

public sealed record Requeued(string MatchId, string Reason) : ServerMessage;

public sealed record QuickPlayEnded(string MatchId, string Reason, string? Message = null) : ServerMessage;

public sealed record CourseVote(
    string MatchId,
    IReadOnlyList<int> Options,
    int DurationMs) : ServerMessage
{
    /// <summary>
    /// Sentinel value that can appear among Options in place of a course number; it is negative so
    /// it cannot collide with a non-negative course index.
    /// </summary>
    public const int RandomCourse = -1;
}

public sealed record CourseVotes(
    string MatchId,
    IReadOnlyList<int> Votes,
    IReadOnlyList<string> Voted) : ServerMessage;
