// The control protocol. Every frame is one JSON object; the camelCase member
// strategy is applied to every (de)serialization through ControlProtocol.Json.
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>Encode and decode the control messages, one JSON message per frame.</summary>
public static class ControlProtocol
{
    /// <summary>Web defaults (camelCase members). Unset members are omitted rather than written as null.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The protocol version both ends build against.</summary>
    public const int Version = 3;

    /// <summary>The WebSocket path the server serves the control protocol on.</summary>
    public const string Path = "/ws";

    /// <summary>The global channel.</summary>
    public const string GlobalChannel = "global";

    /// <summary>The lobby channel.</summary>
    public const string LobbyChannel = "lobby";

    /// <summary>Keep-alive cadence.</summary>
    public static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(20);

    /// <summary>Encode a client → server message to JSON.</summary>
    public static string Encode(ClientMessage message) => JsonSerializer.Serialize(message, Json);

    /// <summary>Encode a server → client message to JSON.</summary>
    public static string Encode(ServerMessage message) => JsonSerializer.Serialize(message, Json);

    /// <summary>Decode a client → server message from JSON.</summary>
    public static ClientMessage DecodeClient(string text) => JsonSerializer.Deserialize<ClientMessage>(text, Json);

    /// <summary>Decode a server → client message from JSON.</summary>
    public static ServerMessage DecodeServer(string text) => JsonSerializer.Deserialize<ServerMessage>(text, Json);
}

// ---------------------------------------------------------------------------
// Shared value types.
// ---------------------------------------------------------------------------

/// <summary>An RGB colour — wire {r,g,b}, 0–255.</summary>
public sealed record Rgb(byte R, byte G, byte B)
{
    /// <summary>
    /// Straight-line Euclidean distance in RGB space, from 0 for equal colours up to about 441.67
    /// for black against white (255·√3).
    /// </summary>
    public double DistanceTo(Rgb other)
    {
        // Byte operands are widened to int before subtraction, so a difference such as 10 − 200
        // gives −190 instead of wrapping around as a byte.
        var dr = R - other.R;
        var dg = G - other.G;
        var db = B - other.B;
        // Each squared term is at most 65025 and the sum at most 195075, so the int arithmetic
        // cannot overflow before the square root. For example, (255,0,0) against (0,0,0) gives
        // √65025 = 255.
        return Math.Sqrt(dr * dr + dg * dg + db * db);
    }
}

/// <summary>A player as the lobby knows them.</summary>
public sealed record PlayerInfo(string Id, string Name, int Machine, Rgb Color, int? StockColor = null, bool Racing = false, bool Chosen = false, string? Tag = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Watching = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Pack = null);

/// <summary>A relay as the control server advertises it.</summary>
public sealed record RelayEndpoint(string Id, string Host, int Port);

/// <summary>One relay's measured round-trip, by the relay's Id. RttMs may be null.</summary>
public sealed record RelayRtt(string RelayId, double? RttMs);
