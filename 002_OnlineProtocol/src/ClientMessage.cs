// Wire messages. Polymorphism keys on "type".
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Online.Protocol;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Hello), "hello")]
[JsonDerivedType(typeof(EnterQuickPlay), "queue")]
[JsonDerivedType(typeof(LeaveQuickPlay), "leaveQueue")]
[JsonDerivedType(typeof(SendChat), "chat")]
[JsonDerivedType(typeof(VoteStart), "voteStart")]
[JsonDerivedType(typeof(VoteCpuFill), "voteCpuFill")]
[JsonDerivedType(typeof(RelayLatency), "relayLatency")]
[JsonDerivedType(typeof(VoteCourse), "voteCourse")]
[JsonDerivedType(typeof(MachineChoice), "machineChoice")]
[JsonDerivedType(typeof(RaceOver), "raceOver")]
[JsonDerivedType(typeof(RaceReport), "raceReport")]
[JsonDerivedType(typeof(SetName), "name")]
[JsonDerivedType(typeof(LinkPong), "pong")]
[JsonDerivedType(typeof(WatchRace), "watch")]
public abstract record ClientMessage;

public sealed record Hello(
    string Name,
    int Version,
    string? Password = null,
    string? Build = null,
    bool VoteCounts = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Debug = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool StatPacks = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Pings = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Notices = false,
    string? Key = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Players = false) : ClientMessage
{
    public const int MaxBuildLength = 128;
    public const string DebugNotAllowed = "debug_not_allowed";
    public const string TagsTaken = "tags_taken";
}

public sealed record EnterQuickPlay(
    int Machine,
    Rgb Color,
    int? Setting = null,
    int? StockColor = null,
    CustomMachine? Custom = null) : ClientMessage;

public sealed record LeaveQuickPlay : ClientMessage;

public sealed record SendChat(string Channel, string Text) : ClientMessage;
public sealed record SetName(string Name) : ClientMessage;
public sealed record VoteStart(bool Yes) : ClientMessage;
public sealed record VoteCpuFill(bool Yes) : ClientMessage;
public sealed record RelayLatency(string MatchId, IReadOnlyList<RelayRtt> Results) : ClientMessage;
public sealed record VoteCourse(string MatchId, int Course) : ClientMessage;
public sealed record MachineChoice(string MatchId, int Machine) : ClientMessage;
public sealed record RaceOver(string MatchId) : ClientMessage;
public sealed record RaceReport(string MatchId, RaceSnapshot Snapshot) : ClientMessage;
