namespace Online.Protocol;

/// <summary>
///     Sent by a game VM to the engine periodically (every <c>checksum_interval</c> frames) to let
///     the relay spot an exact decision-state divergence — the game's own state summarised as a
///     32-bit hash — rather than waiting for a looser final-score match.
/// </summary>
/// <param name="Token">The session token of the SENDER — identifies which session's state this hash is for.</param>
/// <param name="Frame">The frame number <paramref name="Value"/> corresponds to.</param>
/// <param name="Value">A 32-bit hash of the sender's own game state at that frame.</param>
/// <param name="Cookie">See <see cref="RelayPacket"/> — <c>0</c> ⇒ "not supplied".</param>
public sealed record ChecksumPacket(ulong Token, uint Frame, uint Value, ulong Cookie = 0)
    : RelayPacket(PacketType.Checksum);

/// <summary>
///     Relay → client, reporting that supplied hashes for the SAME frame disagreed. The relay
///     cannot know which side (if either) is authoritative, so it simply reports the frame that
///     diverged; what a client does about it is the embedding application's decision.
/// </summary>
/// <param name="Frame">The frame two supplied hashes disagreed on.</param>
/// <param name="Key">Echoed opaque value the embedding application attached to the session.</param>
public sealed record Desync(uint Frame, ulong Key = 0) : RelayPacket(PacketType.Desync);

/// <summary>
///     Relay → the remaining clients of the session. A seat departed;
///     <see cref="Seat"/> identifies the departed seat, <see cref="Key"/> its
///     embedding-defined value.
/// </summary>
public sealed record SeatLeft(byte Seat, ulong Key = 0) : RelayPacket(PacketType.SeatLeft);

/// <summary>
///     Relay → client, reporting that a departed seat came back at <see cref="Frame"/>.
/// </summary>
/// <param name="Seat">Which seat came back.</param>
/// <param name="Frame">The frame the seat came back at.</param>
/// <param name="Key">Echoed opaque value the embedding application attached to the session.</param>
public sealed record SeatBack(byte Seat, uint Frame, ulong Key = 0) : RelayPacket(PacketType.SeatBack);

/// <summary>
///     Relay → the embedding application instead of a normal game end. The SESSION is being
///     abandoned outright rather than finished, so the outcome is the embedding application's
///     own call.
/// </summary>
/// <param name="Token">The abandoned session's token.</param>
/// <param name="Frame">The frame the session was at when it was abandoned.</param>
/// <param name="Cookie">Echoed opaque value the embedding application attached to the session.</param>
public sealed record Over(ulong Token, uint Frame, ulong Cookie = 0) : RelayPacket(PacketType.Over);
