/*
 * Immutable Input relay packet; its record equality compares the Records array by reference, not
 * by its bytes.
 */
namespace Online.Protocol;

public sealed record InputPacket(ulong Token, uint FirstFrame, uint NextOfficial, int Count, byte[] Records, ulong Cookie = 0)
    : RelayPacket(PacketType.Input);
