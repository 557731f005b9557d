using System.Text;
using System.Text.Json;

namespace Online.Protocol;

/// <summary>
/// What a host announces about itself, so a phone can find it.
///
/// The name is the label a seat's owner put on the machine, which is how the room list tells
/// two hosts apart; <see cref="ControlPort"/> says where the host takes control connections.
/// </summary>
public sealed record LanAnnouncement(string Service, string Name, int ControlPort, int Version)
{
    /// <summary>
    /// Fixed rather than negotiated, so host and phone must agree on it before any announcement can
    /// be heard.
    /// </summary>
    public const int Port = 47800;
    public const string ServiceName = "fzgx-online";

    public byte[] Encode() =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, ControlProtocol.Json));

    /// <summary>
    /// Returns null for malformed JSON or a foreign service name, so a stray packet on the port is
    /// dropped rather than thrown.
    /// </summary>
    public static LanAnnouncement? Decode(ReadOnlySpan<byte> data)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<LanAnnouncement>(data, ControlProtocol.Json);
            // The service check filters out other programs broadcasting JSON on the same port.
            return parsed?.Service == ServiceName ? parsed : null;
        }
        catch (JsonException) { return null; }
    }
}
