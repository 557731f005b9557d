using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Online.Protocol;

/// <summary>Derives relay keys from tokens.</summary>
public static class RelayKeys
{
    /// <summary>
    /// Each char is cast straight to a byte, so the label must stay ASCII; changing it changes
    /// every derived key.
    /// </summary>
    static readonly byte[] Label = "fzgx relay key".Select((char c) => (byte)c).ToArray();

    /// <summary>SHA-1 over the label and the big-endian token; the digest's first eight bytes, big-endian.</summary>
    public static ulong Of(ulong token)
    {
        Span<byte> input = stackalloc byte[Label.Length + 8];
        Label.CopyTo(input);
        // The token goes in big-endian right after the label, so the hashed input is always the
        // label length plus eight bytes.
        BinaryPrimitives.WriteUInt64BigEndian(input[Label.Length..], token);
        Span<byte> digest = stackalloc byte[SHA1.HashSizeInBytes];
        SHA1.HashData(input, digest);
        // Only the first eight of SHA-1's twenty digest bytes form the key, read big-endian so
        // every platform derives the same value for a token.
        return BinaryPrimitives.ReadUInt64BigEndian(digest);
    }
}

/// <summary>Asks the relay to end a match.</summary>
public sealed record EndRelayRace(
	string MatchId
) : RelayControlMessage;

/// <summary>Asks the relay to remove one seat from a match.</summary>
public sealed record EndRelaySeat(
	string MatchId,
	int Seat
) : RelayControlMessage;

/// <summary>Asks the relay to admit a spectator carrying <see cref="Token"/> to a match.</summary>
public sealed record AddRelaySpectator(
	string MatchId,
	string Token
) : RelayControlMessage;

/// <summary>Tells the relay that a seat desynced at the given frame.</summary>
public sealed record SeatDesynced(
	string MatchId,
	int Seat,
	uint Frame
) : RelayControlMessage;

/// <summary>The relay's match-state payload for one room.</summary>
public sealed record RaceDetail(
	string MatchId,
	uint Frame,
	long? RunningMs,
	long EarlyFrames,
	int LateInputs,
	long ChecksumVotes,
	int ChecksumsDiffered,
	IReadOnlyList<SeatDetail> Seats
);

/// <summary>One seat's detail in a <see cref="RaceDetail"/>.</summary>
public sealed record SeatDetail(
	int Seat,
	string State, // one of the constants below
	int LateInputs
)
{
	/// <summary>
	/// Wire values: a renamed string here no longer matches the State sent by the other side.
	/// </summary>
	public const string Joining = "joining";
	public const string Ready = "ready";
	public const string Racing = "racing";
	public const string Silent = "silent";
	public const string NeverReady = "never ready";
	public const string Desynced = "desynced";
	public const string Ended = "ended";
	public const string Removed = "removed";
}

/// <summary>The relay's one-shot match-event payload.</summary>
public sealed record RelayIncident(
	string Kind, // one of the constants below
	string MatchId,
	uint Frame,
	IReadOnlyList<int> Seats
)
{
	/// <summary>
	/// Wire values for Kind; they are matched as exact strings, so spelling is part of the
	/// protocol.
	/// </summary>
	public const string Silent = "silent";
	public const string Desync = "desync";
	public const string Backstop = "backstop";
	public const string Ended = "ended";
	public const string Removed = "removed";
}
