namespace Online.Protocol;

/// Each packet's tag: `1` ping, `2` pong, `3` join, `4` joined, `5` ready, `6` go, `7` input,
/// `8` official, `9` checksum, `10` desync, `11` seat left, `12` seat back, `13` over.
public enum PacketType : byte
{
    /// <summary>
    /// The values are carried on the wire and must equal the `Packet` values in `GameFacts.Wire`.
    /// </summary>
    Ping      = 1,
    Pong      = 2,
    Join      = 3,
    Joined    = 4,
    Ready     = 5,
    Go        = 6,
    Input     = 7,
    Official  = 8,
    Checksum  = 9,
    Desync    = 10,
    SeatLeft  = 11,
    SeatBack  = 12,
    Over      = 13,
}
