namespace Online.Protocol;

/// How a stat constant is read: a 32-bit number, or the high or low word of a 64-bit one.
public enum StatConstantKind
{
    /// <summary>
    /// The order sets each member's number, starting from zero.
    /// </summary>
    Number32,
    Number64High,
    Number64Low,
}
