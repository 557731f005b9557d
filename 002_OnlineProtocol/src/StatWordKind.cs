namespace Online.Protocol;

/// How a stat word is read: as a number, as bytes, or as points.
public enum StatWordKind
{
    /// <summary>
    /// The order sets each member's number, starting from zero.
    /// </summary>
    Number,
    Bytes,
    Points,
}
