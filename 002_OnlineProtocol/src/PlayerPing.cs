namespace Online.Protocol;

/// <summary>Round-trip time the server measured for a player, in milliseconds. <see cref="MostMs"/> is
/// the cap.</summary>
public sealed record PlayerPing(string Id, int Ms)
{
    /// <summary>
    /// Measured times above this are shown as this value.
    /// </summary>
    public const int MostMs = 999;
}
