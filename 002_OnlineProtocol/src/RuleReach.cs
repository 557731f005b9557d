namespace Online.Protocol;

/// How far a rule reaches: one racer alone, the racers together, or the server.
public enum RuleReach
{
    /// <summary>
    /// The order sets each member's number, starting from zero.
    /// </summary>
    Alone,
    Together,
    Server,
}
