namespace Online.Protocol;

/// The flag bits of a joined packet's first payload byte.
public static class JoinedFlags
{
    /// <summary>
    /// Each flag is its own bit, so they can be combined; `Returning` with `Spectator` makes 5.
    /// </summary>
    public const byte Returning = 1;
    public const byte Over = 2;
    public const byte Spectator = 4;
}
