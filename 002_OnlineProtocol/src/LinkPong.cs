using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>A client's answer to a <see cref="LinkPing"/>, echoing its id.</summary>
public sealed record LinkPong(uint Id) : ClientMessage;
