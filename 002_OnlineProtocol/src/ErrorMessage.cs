/*
 * Declares a server message that carries an error code, a text and an optional number of seconds.
 */
namespace Online.Protocol;

public sealed record ErrorMessage(string Code, string Message, int? Seconds = null) : ServerMessage;
