/*
 * Declares the server message records for lobby state, leaving a lobby, chat lines and recent
 * notices. Each of them derives from ServerMessage. A lobby's Stage is a plain string, expected to
 * hold one of the constants declared on LobbyState.
 */
using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>
/// The JsonIgnore attribute leaves SeatPacks out of the serialized output whenever it is null.
/// </summary>
public sealed record LobbyState(
    string LobbyId,
    IReadOnlyList<PlayerInfo> Players,
    int Capacity,
    int VotingMinimum,
    bool VotingOpen,
    int StartVotes,
    int CpuFillVotes,
    string Stage = LobbyState.Forming,
    LobbyRace? Race = null,
    string? Waiting = null,
    IReadOnlyList<OtherBuild>? OtherBuilds = null,
    StatPackName? StatPack = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<StatPackName>? SeatPacks = null) : ServerMessage
{
    /// <summary>
    /// These are the values for Stage. Forming is the default when no stage is given.
    /// </summary>
    public const string WaitingForRelay = "relay";
    public const string Forming = "forming";
    public const string Starting = "starting";
    public const string Choosing = "choosing";
    public const string Racing = "racing";
}

public sealed record OtherBuild(string Build, int Players);

public sealed record LeftLobby(string LobbyId) : ServerMessage;

public sealed record ChatMessage(
    string Channel,
    string FromId,
    string FromName,
    string Text,
    DateTimeOffset Time,
    string? Level = null,
    string? NoticeId = null,
    string? FromTag = null) : ServerMessage;

public sealed record RecentNotices(IReadOnlyList<RecentNotice> Notices) : ServerMessage;
