using System.Text.Json.Serialization;

namespace Online.Protocol;

/// <summary>Ask to stream a lobby's live race without taking a seat at it.</summary>
public sealed record WatchRace(bool Yes) : ClientMessage;
