using System;
using System.Collections.Generic;

namespace Online.Protocol;

/// <summary>A race on the lobby — its match, course, laps, seats, start, and whether it is over.</summary>
public sealed record LobbyRace(string MatchId, int Course, int Laps, IReadOnlyList<SeatSetup> Seats, DateTimeOffset Started, bool Over = false);
