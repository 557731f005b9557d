using System;
using System.Collections.Generic;

namespace Online.Protocol
{
    /// <summary>Operator snapshot: the service name, its clock, headcount, and
    /// what it is doing right now.</summary>
    public sealed record ServiceStatus(
        string Name,
        DateTimeOffset Time,
        int PlayersOnline,
        IReadOnlyList<LobbyView> Lobbies,
        IReadOnlyList<FormingMatchView> Starting,
        IReadOnlyList<RaceView> Races,
        IReadOnlyList<RelayView> Relays,
        StatPackName? StatPack = null,
        string? PackSetting = null,
        TogetherView? Together = null,
        string? TogetherSetting = null,
        string? TogetherFault = null,
        IReadOnlyList<TogetherFileView>? TogetherFiles = null);

    /// <summary>One configured source artifact in the catalogue. A name
    /// with no fingerprint means it is not yet on record.</summary>
    public sealed record TogetherFileView(string Name, string? Fingerprint = null);

    /// <summary>The build catalogue: a name, its builds, and a fingerprint
    /// over them.</summary>
    public sealed record TogetherView(
        string Name,
        IReadOnlyList<TogetherBuildView> Builds,
        string Fingerprint);

    /// <summary>A buildable version. Build is the machine key; label is the
    /// human-readable description.</summary>
    public sealed record TogetherBuildView(string Build, string? Label = null);

    /// <summary>Headcount for one build: <see cref="Build"/> is the build key
    /// (empty = unclassified).</summary>
    public sealed record LobbyBuildView(string Build, int Players);

    /// <summary>One driver in a grid: name, machine, the colour hex of the car,
    /// and an optional tag.</summary>
    public sealed record RacerView(string Name, int Machine, string Color, string? Tag = null);
}
