/*
 * Tests the JSON control protocol by encoding records and decoding them back. Server and client
 * messages carry a camelCase "type" tag first, and relay control messages go through their base
 * type. Unknown types, and types meant for the other side, are refused. Operator views round-trip
 * without nulls, and LAN announcements decode only when they name the service.
 */
using System.Text;
using System.Text.Json;

namespace Online.Protocol.Tests;

public class ControlProtocolTests
{
    /// <summary>
    /// A fixed UTC instant, so timestamps encode to a known string.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A racer whose first two fields follow the seat; the other fields are fixed.
    /// </summary>
    internal static RacerLive Racer(int seat) =>
        new(seat, seat + 1, 2, 31_000, 95_500, null, 410.5f, 80f, 100f, 1, 620.25f, RacerLive.Racing, 1.5f, -2f, 300f, 1234.5f);

    [Fact]
    public void ServerMessages_TravelAsTypedCamelCaseJson()
    {
        LobbyState lobby = new("lobby-1", [new PlayerInfo("p1", "Pilot", 6, new Rgb(1, 2, 3), Racing: true)],
            Capacity: 30, VotingMinimum: 2, VotingOpen: true, StartVotes: 1, CpuFillVotes: 0,
            Race: new LobbyRace("m1", 1, 3, [new SeatSetup(0, "p1", "Pilot", 6, new Rgb(1, 2, 3))], Noon));

        string json = ControlProtocol.Encode(lobby);

        Assert.StartsWith("""{"type":"lobby","lobbyId":"lobby-1","players":[{"id":"p1","name":"Pilot","machine":6,"color":{"r":1,"g":2,"b":3}""", json);
        // Null members are left out, and so is anything named watching, which this lobby does not
        // set.
        Assert.DoesNotContain("null", json);
        Assert.DoesNotContain("watching", json);
        LobbyState back = Assert.IsType<LobbyState>(ControlProtocol.DecodeServer(json));
        Assert.Equivalent(lobby, back, strict: true);
        // Stage is never passed to the constructor and comes back as LobbyState.Forming.
        Assert.Equal(LobbyState.Forming, back.Stage);
    }

    [Fact]
    public void RelayControlMessages_DecodeToTheRecordTheyWereEncodedFrom()
    {
        CreateRace create = new("m1", [new RaceSeatToken(0, "a"), new RaceSeatToken(1, "b")], 5000);

        // Serializing through the base type is what writes the "type":"createRace" tag.
        string json = JsonSerializer.Serialize<RelayControlMessage>(create, ControlProtocol.Json);

        Assert.StartsWith("""{"type":"createRace","matchId":"m1",""", json);
        CreateRace back = Assert.IsType<CreateRace>(JsonSerializer.Deserialize<RelayControlMessage>(json, ControlProtocol.Json));
        // Record equality compares the Seats array by reference, so back's seats are swapped in
        // for the record check and the seats are compared by content on the next line.
        Assert.Equal(create with { Seats = back.Seats }, back);
        Assert.Equal([new RaceSeatToken(0, "a"), new RaceSeatToken(1, "b")], back.Seats);
        Assert.IsType<SeatDesynced>(JsonSerializer.Deserialize<RelayControlMessage>(
            """{"type":"seatDesynced","matchId":"m1","seat":2,"frame":90}""", ControlProtocol.Json));
    }

    [Fact]
    public void Decode_RefusesAnUnknownType()
    {
        Assert.Throws<JsonException>(() => ControlProtocol.DecodeServer("""{"type":"nope"}"""));
        // Client decoding knows only client types, so the server's lobby message is refused.
        Assert.Throws<JsonException>(() => ControlProtocol.DecodeClient("""{"type":"lobby","lobbyId":"x"}"""));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<RelayControlMessage>("""{"type":"hi"}""", ControlProtocol.Json));
    }

    [Fact]
    public void ClientMessages_TravelAsTypedJsonAndLeaveDefaultFlagsOut()
    {
        RaceReport report = new("m1", new RaceSnapshot(600, 1, [Racer(0), Racer(1)]));

        string json = ControlProtocol.Encode(report);

        Assert.StartsWith("""{"type":"raceReport","matchId":"m1","snapshot":{"frame":600,""", json);
        RaceReport back = Assert.IsType<RaceReport>(ControlProtocol.DecodeClient(json));
        Assert.Equivalent(report, back, strict: true);
        // voteCounts is written even when false, Debug only when true, and Version here is 3.
        Assert.Equal("""{"type":"hello","name":"Pilot","version":3,"voteCounts":false}""",
            ControlProtocol.Encode(new Hello("Pilot", ControlProtocol.Version)));
        Assert.Contains("\"debug\":true", ControlProtocol.Encode(new Hello("Pilot", 3, Debug: true)));
        // Course -1 decodes to CourseVote.RandomCourse.
        Assert.Equal(new VoteCourse("m1", CourseVote.RandomCourse),
            ControlProtocol.DecodeClient("""{"type":"voteCourse","matchId":"m1","course":-1}"""));
    }

    [Fact]
    public void OperatorViews_SerializeCamelCaseWithoutNulls()
    {
        RacerView racer = new("Pilot", 6, "#102030");
        ServiceStatus status = new("relay service", Noon, 1,
            [new LobbyView("lobby-1", [racer], 30, true, 1, Builds: [new LobbyBuildView("", 1)])],
            [new FormingMatchView("m2", 2, LobbyState.Starting)],
            [new RaceView("m1", "r1", "eu", 1, CourseNames.Name(1), 3, [racer], 0, Noon, new RaceSnapshot(1, 0, []))],
            [new RelayView("r1", "eu", 1, null)]);

        string json = JsonSerializer.Serialize(status, ControlProtocol.Json);

        // The time is written in ISO 8601 form with its offset, and a view's colour is a string.
        Assert.StartsWith("""{"name":"relay service","time":"2026-12-13T12:00:00+00:00","playersOnline":1,"lobbies":[{"id":"lobby-1","players":[{"name":"Pilot","machine":6,"color":"#102030"}]""", json);
        // The relay's null last field is omitted, so its object ends after races.
        Assert.Contains("""{"id":"r1","region":"eu","races":1}""", json);
        Assert.DoesNotContain("null", json);
        Assert.Equivalent(status, JsonSerializer.Deserialize<ServiceStatus>(json, ControlProtocol.Json), strict: true);
    }

    [Fact]
    public void LanAnnouncement_IsHeardOnlyFromTheService()
    {
        LanAnnouncement announcement = new(LanAnnouncement.ServiceName, "Den", 8080, ControlProtocol.Version);

        Assert.Equal(announcement, LanAnnouncement.Decode(announcement.Encode()));
        // Another service name or broken JSON gives null instead of an exception.
        Assert.Null(LanAnnouncement.Decode((announcement with { Service = "printer" }).Encode()));
        Assert.Null(LanAnnouncement.Decode("{not json"u8));
        Assert.StartsWith("""{"service":"fzgx-online","name":"Den","controlPort":8080""", Encoding.UTF8.GetString(announcement.Encode()));
    }
}
