using System.Text.Json.Serialization;

namespace Online.Protocol;

/// How the room's course is chosen: by the racers' votes (`Vote`), at random each race
/// (`Random`), or a single fixed course (`Fixed`).
[JsonConverter(typeof(JsonStringEnumConverter<CourseSelectMode>))]
public enum CourseSelectMode
{
    /// The race's course is the one the most votes name.  The default.
    Vote,

    /// The course is chosen at random at the race's start.
    Random,

    /// The room only races one fixed course.
    Fixed,
}
