/*
 * Checks the relay wire format. Every packet in Packets is encoded, decoded and compared, and its
 * header is checked to be "FZ", then the version, then the packet type. WithKey is checked to
 * change only the packet types FromRelay names, and to write the key into the eight bytes after
 * the header. Other tests tie PacketType and the version to the GameFacts.Wire constants through
 * reflection. They also feed Decode damaged or foreign buffers, which must give null, and fix
 * RelayKeys.Of to a SHA-1 of a label followed by the token.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Online.Protocol.Tests;

public class RelayProtocolTests
{
    /// <summary>
    /// Ping and Pong appear with both two and three leading arguments, so both shapes of each go
    /// through the round trip.
    /// </summary>
    public static TheoryData<RelayPacket> Packets => new()
    {
        new Ping(1, -2),
        new Ping(1, 2, 3),
        new Pong(1, 2, Key: 9),
        new Pong(1, 2, 3, 9),
        new Join(5),
        new Joined(1, 2, 0b101, 4, JoinedFlags.Returning | JoinedFlags.Spectator, 6, 9),
        new Ready(1, 2),
        new Go(1, 2, 9),
        new InputPacket(1, 10, 12, 2, [.. Enumerable.Range(1, 12).Select(i => (byte)i)], 3),
        new OfficialPacket(10, 2, 0b101, [.. Enumerable.Range(1, 24).Select(i => (byte)i)], 9),
        new ChecksumPacket(1, 2, 3, 4),
        new Desync(7, 9),
        new SeatLeft(3, 9),
        new SeatBack(3, 7, 9),
        new Over(1, 2, 3),
    };

    [Theory]
    [MemberData(nameof(Packets))]
    public void Decode_ReadsBackWhatEncodeWrote(RelayPacket packet)
    {
        byte[] wire = RelayProtocol.Encode(packet);

        // With strict set, the decoded object may not carry members the original lacks, so Decode
        // cannot come back with a different or richer type.
        Assert.Equivalent(packet, RelayProtocol.Decode(wire), strict: true);
        Assert.Equal("FZ"u8.ToArray(), wire[..2]);
        Assert.Equal([RelayProtocol.Version, (byte)packet.Type], wire[2..4]);
        // Only from-relay packets carry the room key, right after the header.
        RelayPacket keyed = RelayProtocol.WithKey(packet, 0x0102030405060708);
        // Record equality makes this hold only if WithKey returns an equal packet for every type
        // that FromRelay does not name.
        Assert.Equal(RelayProtocol.FromRelay(packet.Type), keyed != packet);
        // The key 0x0102030405060708 must read back as bytes 1 to 8 in order, so it is written
        // big-endian straight after the four header bytes.
        if (RelayProtocol.FromRelay(packet.Type))
            Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], RelayProtocol.Encode(keyed)[4..12]);
    }

    [Fact]
    public void PacketType_MatchesTheWireFacts()
    {
        foreach (PacketType type in Enum.GetValues<PacketType>())
        {
            // Every PacketType member needs a matching "Packet"+name field on GameFacts.Wire; if
            // one is missing, GetField returns null and the test fails when it reads it.
            FieldInfo fact = typeof(GameFacts.Wire).GetField("Packet" + type)!;
            Assert.Equal((byte)fact.GetValue(null)!, (byte)type);
        }
        Assert.Equal(GameFacts.Wire.RelayVersion, RelayProtocol.Version);
        Assert.Equal(GameFacts.Wire.JoinedOver, JoinedFlags.Over);
    }

    [Fact]
    public void Decode_RefusesForeignOrBrokenPackets()
    {
        byte[] go = RelayProtocol.Encode(new Go(1, 2, 9));
        byte[] official = RelayProtocol.Encode(new OfficialPacket(10, 2, 0b101, new byte[24], 9));
        byte[] input = RelayProtocol.Encode(new InputPacket(1, 10, 12, 2, new byte[12]));

        byte[] otherVersion = [.. go];
        otherVersion[2] = 2;
        Assert.Null(RelayProtocol.Decode(otherVersion));
        Assert.Equal((byte)2, RelayProtocol.ForeignVersion(otherVersion));
        Assert.Null(RelayProtocol.ForeignVersion(go));
        Assert.Null(RelayProtocol.Decode([(byte)'F', (byte)'X', .. go[2..]]));
        Assert.Null(RelayProtocol.Decode(go[..^1]));
        Assert.Null(RelayProtocol.Decode(go[..10]));
        Assert.Null(RelayProtocol.Decode(official[..^6]));
        Assert.Null(RelayProtocol.Decode(input[..^6]));
        Assert.Null(RelayProtocol.Decode([(byte)'F', (byte)'Z', RelayProtocol.Version, 99]));
        Assert.Null(RelayProtocol.Decode("FZ"u8));
        Assert.Equal(3, RelayProtocol.SeatCount(0b1011));
        Assert.Equal(0, RelayProtocol.SeatCount(0));
    }

    [Fact]
    public void RelayKeys_AreTheFirstEightBytesOfTheLabelledTokenHash()
    {
        // The token 0x0102 is hashed as eight big-endian bytes after the ASCII label, and the key
        // must equal the first eight digest bytes read as one big-endian number.
        byte[] digest = SHA1.HashData([.. Encoding.ASCII.GetBytes("fzgx relay key"), 0, 0, 0, 0, 0, 0, 1, 2]);

        Assert.Equal(Convert.ToHexString(digest[..8]), RelayKeys.Of(0x0102).ToString("X16"));
        Assert.NotEqual(RelayKeys.Of(1), RelayKeys.Of(2));
    }
}
