namespace Online.Protocol;

/// How a rule's value is carried: a course, a list of courses, a whole number, on/off, a range,
/// a choice, a delay, machines, a pack, or text.
public enum RuleKind
{
    /// <summary>
    /// No values are written out, so the order sets each kind's number, and reordering changes
    /// them.
    /// </summary>
    Course,
    Courses,
    Number,
    Switch,
    Range,
    Choice,
    Delay,
    Machines,
    Pack,
    Text,
}
