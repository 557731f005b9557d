/*
 * Immutable Official relay packet; its equality compares the Records array by reference, not by
 * content.
 */
namespace Online.Protocol;

public sealed record OfficialPacket(uint FirstFrame, int Count, uint PlayerSeats, byte[] Records, ulong Key = 0)
    : RelayPacket(PacketType.Official);
