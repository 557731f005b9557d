using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Online.Protocol;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(MeasureRelays), "measureRelays")]
[JsonDerivedType(typeof(MatchStart), "matchStart")]
[JsonDerivedType(typeof(Requeued), "requeued")]
[JsonDerivedType(typeof(QuickPlayEnded), "quickPlayEnded")]
[JsonDerivedType(typeof(CourseVote), "courseVote")]
[JsonDerivedType(typeof(CourseVotes), "courseVotes")]
[JsonDerivedType(typeof(ChooseMachine), "chooseMachine")]
[JsonDerivedType(typeof(CourseChosen), "courseChosen")]
[JsonDerivedType(typeof(ErrorMessage), "error")]
[JsonDerivedType(typeof(LinkPing), "ping")]
[JsonDerivedType(typeof(LiveRace), "liveRace")]
[JsonDerivedType(typeof(RaceDesynced), "raceDesynced")]
[JsonDerivedType(typeof(WatchStart), "watchStart")]
[JsonDerivedType(typeof(LobbyState), "lobby")]
[JsonDerivedType(typeof(LeftLobby), "leftLobby")]
[JsonDerivedType(typeof(ChatMessage), "chat")]
[JsonDerivedType(typeof(RecentNotices), "notices")]
public abstract record ServerMessage;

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
