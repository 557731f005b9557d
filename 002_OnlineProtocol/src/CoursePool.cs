using System.Collections.Generic;

namespace Online.Protocol;

/// <summary>The course ids a host picks its courses from.</summary>
public static class CoursePool
{
    /// <summary>The default course ids, the same ones that <see cref="CourseNames"/> names.</summary>
    public static IReadOnlyList<int> Default { get; } =
    [
        1, 3, 5, 7, 8, 9, 10, 11, 13, 14, 15, 16, 17, 21, 24, 25, 26, 27, 28, 29, 31, 32, 33, 34, 35, 36,
        39, 43, 44, 45,
    ];
}
