/*
 * Immutable Go relay packet holding a session, a start barrier and a key that defaults to zero.
 */
namespace Online.Protocol;

public sealed record Go(uint Session, uint StartBarrier, ulong Key = 0)
    : RelayPacket(PacketType.Go);
