using System.Collections.Generic;
using System.Globalization;

namespace Online.Protocol;

/// <summary>The names of the selectable courses, by course id. A story course the table does not name gets a
/// generic "Story: Chapter N" name. Any other unnamed id keeps its number.</summary>
public static class CourseNames
{
    /// <summary>The id of the first story course.</summary>
    public const int FirstStoryStage = 37;

    /// <summary>How many story chapters there are. The ids from <see cref="FirstStoryStage"/> on, this many of
    /// them, are story courses.</summary>
    public const int StoryChapters = 9;

    /// <summary>The story chapter a course id names (1 for the first, through nine), or <c>null</c> beyond the
    /// set.</summary>
    public static int? StoryChapter(int course) =>
        course is >= FirstStoryStage and < FirstStoryStage + StoryChapters ? course - FirstStoryStage + 1 : null;

    /// <summary>What an id names: the table's name when it carries one, else its story chapter, else the
    /// id.</summary>
    public static string Name(int course) =>
        Names.TryGetValue(course, out var name)
            ? name
            : StoryChapter(course) is { } chapter
                ? string.Create(CultureInfo.InvariantCulture, $"Story: Chapter {chapter}")
                : string.Create(CultureInfo.InvariantCulture, $"Course {course}");

    /// <summary>
    /// Table names win over the story fallback, so 39, 43, 44 and 45 show these names rather than
    /// "Story: Chapter 3, 7, 8, 9". Story ids left out here (37, 38, 40, 41, 42) fall back to a
    /// chapter name; 38 becomes "Story: Chapter 2". Any other missing id, such as 2, becomes
    /// "Course 2". CoursePool.Default lists exactly these keys, so adding a name here does not add
    /// the course to the default pool.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [1] = "Mute City: Twist Road",
        [3] = "Mute City: Serial Gaps",
        [5] = "Aeropolis: Multiplex",
        [7] = "Port Town: Aero Dive",
        [8] = "Lightning: Loop Cross",
        [9] = "Lightning: Half Pipe",
        [10] = "Green Plant: Intersection",
        [11] = "Green Plant: Mobius Ring",
        [13] = "Port Town: Long Pipe",
        [14] = "Big Blue: Drift Highway",
        [15] = "Fire Field: Cylinder Knot",
        [16] = "Casino Palace: Split Oval",
        [17] = "Fire Field: Undulation",
        [21] = "Aeropolis: Dragon Slope",
        [24] = "Cosmo Terminal: Trident",
        [25] = "Sand Ocean: Lateral Shift",
        [26] = "Sand Ocean: Surface Slide",
        [27] = "Big Blue: Ordeal",
        [28] = "Phantom Road: Slim-Line Slits",
        [29] = "Casino Palace: Double Branches",
        [31] = "Aeropolis: Screw Drive",
        [32] = "Outer Space: Meteor Stream",
        [33] = "Port Town: Cylinder Wave",
        [34] = "Lightning: Thunder Road",
        [35] = "Green Plant: Spiral",
        [36] = "Mute City: Sonic Oval",
        [39] = "Story: High-Stakes Jumps",
        [43] = "Story: Championship Circuit",
        [44] = "Story: Emperor's Trial",
        [45] = "Story: Dimension's Edge",
    };
}
