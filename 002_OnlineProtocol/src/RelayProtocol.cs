using System;
using System.Buffers.Binary;
using System.Linq;

namespace Online.Protocol;

/// <summary>Relay wire format (version 3).
/// Every packet starts with the magic "FZ", the version byte and the packet type;
/// from-relay packets additionally carry an eight-byte room key.</summary>
public static class RelayProtocol
{
    public const byte Version    = 3;
    public const int RecordSize  = 6;
    public const int HeaderSize  = 4;                   // magic "FZ" + version + type.
    public const int MaxFramesPerPacket = 20;
    public const int MaxPayload  = 1200;
    public const int KeySize     = 8;                  // Relay room key (u64).
    public static ReadOnlySpan<byte> AiDrives => new byte[] { 0x00, 0x80, 0x00, 0x00, 0x00, 0x00 };

    public static byte[] Encode(RelayPacket packet)
    {
        // Multi-byte fields are big-endian. Optional tail fields (Ping token, Pong RelayMs) are
        // left out entirely when null, and Decode tells the forms apart by body length alone.
        var body = packet switch
        {
            Ping p => Concat(U32(p.Nonce), I64(p.ClientTicks), p.Token is { } tk ? U64(tk) : []),
            Pong p => Concat(U64(p.Key), U32(p.Nonce), I64(p.ClientTicks), p.RelayMs is { } ms ? U32(ms) : []),
            Join p => U64(p.Token),
            Joined p => Concat(U64(p.Key), U32(p.Session), [p.Seat], U32(p.PlayerSeats), U64(p.Cookie), [p.Flags], U32(p.Closed)),
            Ready p => Concat(U64(p.Token), U64(p.Cookie)),
            Go p => Concat(U64(p.Key), U32(p.Session), U32(p.StartBarrier)),
            InputPacket p => Concat(U64(p.Token), U64(p.Cookie), U32(p.FirstFrame), U32(p.NextOfficial),
                [(byte)p.Count], p.Records),
            OfficialPacket p => Concat(U64(p.Key), U32(p.FirstFrame), [(byte)p.Count], U32(p.PlayerSeats), p.Records),
            ChecksumPacket p => Concat(U64(p.Token), U64(p.Cookie), U32(p.Frame), U32(p.Value)),
            Desync p => Concat(U64(p.Key), U32(p.Frame)),
            SeatLeft p => Concat(U64(p.Key), [p.Seat]),
            SeatBack p => Concat(U64(p.Key), [p.Seat], U32(p.Frame)),
            Over p => Concat(U64(p.Token), U64(p.Cookie), U32(p.Frame)),
            _ => throw new ArgumentException($"unknown packet {packet.GetType().Name}", nameof(packet)),
        };
        // Type goes in the fourth header byte, so PacketType values must fit in a byte.
        byte[] header = [(byte)'F', (byte)'Z', Version, (byte)packet.Type];
        return Concat(header, body);
    }

    /// <summary>
    /// Stamps the room key on from-relay packets; client-to-relay packets carry a token instead and
    /// are returned unchanged.
    /// </summary>
    public static RelayPacket WithKey(RelayPacket packet, ulong key) => packet switch
    {
        Pong p     => p with { Key = key },
        Joined p   => p with { Key = key },
        Go p       => p with { Key = key },
        OfficialPacket p => p with { Key = key },
        Desync p   => p with { Key = key },
        SeatLeft p => p with { Key = key },
        SeatBack p => p with { Key = key },
        _          => packet,
    };

    /// <summary>
    /// Must agree with the Key-carrying cases in WithKey and Encode, or the key bytes would be
    /// misread as body data.
    /// </summary>
    public static bool FromRelay(PacketType type)
        => type is PacketType.Pong or PacketType.Joined or PacketType.Go or PacketType.Official
            or PacketType.Desync or PacketType.SeatLeft or PacketType.SeatBack;

    /// <summary>The dialect byte if data is a packet from a different
    /// protocol generation (any other version); null if ours or unrelated.</summary>
    public static byte? ForeignVersion(ReadOnlySpan<byte> data)
        => data.Length >= HeaderSize && data[0] == 'F' && data[1] == 'Z' && data[2] != Version ? data[2] : null;

    public static RelayPacket? Decode(ReadOnlySpan<byte> data)
    {
        // Rejects short input, a wrong magic or another version before the type byte is read;
        // ForeignVersion tells the other-version case apart for callers.
        if (data.Length < HeaderSize || data[0] != 'F' || data[1] != 'Z' || data[2] != Version) return null;
        var type = (PacketType)data[3];
        data = data[HeaderSize..];
        ulong key = 0;
        // Only from-relay types carry the room key, placed right after the header; the per-type
        // length checks below therefore count from after the key.
        if (FromRelay(type))
        {
            if (data.Length < KeySize) return null;
            key = R64(data, 0);
            data = data[KeySize..];
        }
        // Slicing past the end throws ArgumentOutOfRangeException, a subtype of ArgumentException,
        // so a malformed body yields null instead of an exception.
        try
        {
            return type switch
            {
                PacketType.Ping when data.Length is GameFacts.Wire.LenPing or GameFacts.Wire.LenPing + KeySize =>
                    data.Length == GameFacts.Wire.LenPing ? new Ping(R32(data, 0), RI64(data, 4)) : new Ping(R32(data, 0), RI64(data, 4), R64(data, 12)),
                PacketType.Pong when data.Length == GameFacts.Wire.LenPong =>
                    new Pong(R32(data, 0), RI64(data, 4), Key: key),
                PacketType.Pong when data.Length == GameFacts.Wire.LenPongTimed =>
                    new Pong(R32(data, 0), RI64(data, 4), R32(data, 12), key),
                PacketType.Join when data.Length == GameFacts.Wire.LenJoin =>
                    new Join(R64(data, 0)),
                PacketType.Joined when data.Length == GameFacts.Wire.LenJoined =>
                    new Joined(R32(data, 0), data[4], R32(data, 5), R64(data, 9), data[17], R32(data, 18), key),
                PacketType.Ready when data.Length == GameFacts.Wire.LenReady =>
                    new Ready(R64(data, 0), R64(data, 8)),
                PacketType.Go when data.Length == GameFacts.Wire.LenGo =>
                    new Go(R32(data, 0), R32(data, 4), key),
                PacketType.Input when data.Length >= GameFacts.Wire.LenInputHead && data.Length == GameFacts.Wire.LenInputHead + data[24] * RecordSize =>
                    new InputPacket(R64(data, 0), R32(data, 16), R32(data, 20), data[24], data[25..].ToArray(), R64(data, 8)),
                PacketType.Official when data.Length >= GameFacts.Wire.LenOfficialHead =>
                    DecodeOfficial(data, key),
                PacketType.Checksum when data.Length == GameFacts.Wire.LenChecksum =>
                    new ChecksumPacket(R64(data, 0), R32(data, 16), R32(data, 20), R64(data, 8)),
                PacketType.Desync when data.Length == GameFacts.Wire.LenDesync =>
                    new Desync(R32(data, 0), key),
                PacketType.SeatLeft when data.Length == GameFacts.Wire.LenSeatLeft =>
                    new SeatLeft(data[0], key),
                PacketType.SeatBack when data.Length == GameFacts.Wire.LenSeatBack =>
                    new SeatBack(data[0], R32(data, 1), key),
                PacketType.Over when data.Length == GameFacts.Wire.LenOver =>
                    new Over(R64(data, 0), R32(data, 16), R64(data, 8)),
                _ => null,
            };
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Number of seats present in a mask, one per set bit; zero for an empty mask.
    /// </summary>
    public static int SeatCount(uint mask) => System.Numerics.BitOperations.PopCount(mask);

    private static OfficialPacket? DecodeOfficial(ReadOnlySpan<byte> data, ulong key)
    {
        // Callers pass at least 9 bytes, so the frame count and seat mask reads stay in range.
        int frames = data[4]; var seats = R32(data, 5);
        // Each frame holds one record per set bit of the seat mask. Example: 2 frames, mask 0b1011
        // (3 seats) gives 9 + 2*3*6 = 45 bytes.
        var expected = GameFacts.Wire.LenOfficialHead + frames * SeatCount(seats) * RecordSize;
        return data.Length == expected
            ? new OfficialPacket(R32(data, 0), frames, seats, data[9..].ToArray(), key)
            : null;
    }

    private static byte[] U32(uint v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }
    private static byte[] U64(ulong v) { var b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, v); return b; }
    private static byte[] I64(long v) { var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); return b; }
    private static uint R32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b[at..]);
    private static ulong R64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt64BigEndian(b[at..]);
    private static long RI64(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt64BigEndian(b[at..]);
    /// <summary>
    /// Parts are copied in argument order with no separators; field order here is the wire order.
    /// </summary>
    private static byte[] Concat(params byte[][] parts)
    {
        var b = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var p in parts)
        {
            p.CopyTo(b, at);
            at += p.Length;
        }
        return b;
    }
}

public abstract record RelayPacket(PacketType Type);

public sealed record Ping(uint Nonce, long ClientTicks, ulong? Token = null) : RelayPacket(PacketType.Ping);

public sealed record Pong(uint Nonce, long ClientTicks, uint? RelayMs = null, ulong Key = 0) : RelayPacket(PacketType.Pong);

public sealed record Join(ulong Token) : RelayPacket(PacketType.Join);
