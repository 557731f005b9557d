/*
 * Immutable Joined relay packet; each field after PlayerSeats defaults to zero when left out.
 */
using System;

namespace Online.Protocol;

public sealed record Joined(uint Session, byte Seat, uint PlayerSeats, ulong Cookie = 0, byte Flags = 0, uint Closed = 0, ulong Key = 0)
    : RelayPacket(PacketType.Joined);
