/*
 * Immutable Ready relay packet carrying a token and a cookie that defaults to zero.
 */
namespace Online.Protocol;

public sealed record Ready(ulong Token, ulong Cookie = 0)
    : RelayPacket(PacketType.Ready);
