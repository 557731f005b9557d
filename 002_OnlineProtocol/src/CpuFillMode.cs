using System.Text.Json.Serialization;

namespace Online.Protocol;

/// Whether seats no person takes are filled with computer-driven racers.
[JsonConverter(typeof(JsonStringEnumConverter<CpuFillMode>))]
public enum CpuFillMode
{
    /// Decided by the racers' votes.  The default.
    Vote,

    /// Empty seats always take a computer-driven racer.
    Always,

    /// Seats nobody takes stay empty.
    Never,
}
