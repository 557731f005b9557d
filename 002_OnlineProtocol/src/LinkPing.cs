using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>Keepalive and round-trip timer sent by the server; the client answers with a
/// <see cref="LinkPong"/> carrying the same id.</summary>
public sealed record LinkPing(uint Id) : ServerMessage;
