using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace Online.Protocol;

public sealed record RacerLive(
    int Seat, int Rank, int Lap, int LapMs, int TotalMs, int? BestLapMs,
    float Speed, float Energy, float MaxEnergy, int Kos, float TopSpeed,
    string State, float X, float Y, float Z, float Distance = 0f)
{
    /// <summary>
    /// The only values State is meant to hold; InRange does not check State against them.
    /// </summary>
    public const string Racing = "racing", Finished = "finished", Out = "out";
    /// <summary>
    /// Valid seats are 0 to 29; the same bound checks RaceSnapshot.LocalSeat.
    /// </summary>
    public const int Seats = 30;

    /// NaN and the infinities pass a <c>&gt; max</c> comparison and reach a display
    /// cache or a device write as-is, so every field is bounded, not just the numbers:
    /// an out-of-range integer lapsed just as silently as a non-finite float.
    public bool InRange() =>
        Seat is >= 0 and < Seats &&
        Rank is >= 0 and <= MaxCount &&
        Lap is >= 0 and <= MaxCount &&
        Kos is >= 0 and <= MaxCount &&
        LapMs is >= 0 and <= MaxMs &&
        TotalMs is >= 0 and <= MaxMs &&
        BestLapMs is null or (>= 0 and <= MaxMs) &&
        Number(Speed) && Number(Energy) && Number(MaxEnergy) && Number(TopSpeed) &&
        Number(X) && Number(Y) && Number(Z) && Number(Distance);

    /// No lap in a sprint is anywhere near a day, and no race runs a day; what this refuses
    /// is a value no timer could have produced, from a line that parsed as a number.
    public const int MaxMs = 86_400_000;

    /// <summary>
    /// Upper bound for rank, lap and knockout counts, 65535, the largest value of an unsigned
    /// 16-bit field.
    /// </summary>
    public const int MaxCount = 65535;

    public const float MaxMagnitude = 1_000_000_000;

    /// <summary>
    /// IsFinite comes first because NaN compares false against the magnitude bound and would
    /// otherwise pass.
    /// </summary>
    static bool Number(float v) => float.IsFinite(v) && MathF.Abs(v) <= MaxMagnitude;
}

/// A whole field, once.
public sealed record RaceSnapshot(int Frame, int LocalSeat, IReadOnlyList<RacerLive> Racers)
{
    /// <summary>
    /// One racer out of range rejects the whole snapshot; an empty racer list passes.
    /// </summary>
    public bool InRange() =>
        Frame >= 0 &&
        LocalSeat is >= 0 and < RacerLive.Seats &&
        Racers.All(r => r.InRange());
}
