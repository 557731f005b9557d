using System.Diagnostics.CodeAnalysis;

namespace Online.Protocol;

/// <summary>System notices shown on the chat line.</summary>
public static class Notices
{
    /// <summary>The sender id the server uses for its own notices.</summary>
    public const string ServerId = "server";

    /// <summary>The display name under which system notices appear.</summary>
    public const string SenderName = "SYSTEM";

    /// <summary>Names a player cannot take.</summary>
    public static IReadOnlyList<string> ReservedNames { get; } = ["SYSTEM", "SERVER", "PICONET"];

    /// <summary>The severity markers a notice can carry.</summary>
    public const string Info = "info";
    public const string Notice = "notice";
    public const string Warning = "warning";
    public const string Urgent = "urgent";
    /// <summary>
    /// Matched case-sensitively by Known, so "Warning" is not a known level.
    /// </summary>
    public static IReadOnlyList<string> Levels { get; } = [Info, Notice, Warning, Urgent];

    /// <summary>Whether a name is one of the reserved names, ignoring case and surrounding spaces.</summary>
    public static bool Reserved(string name) =>
        name is not null && ReservedNames.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the level is one of the known severity markers.</summary>
    public static bool Known([NotNullWhen(true)] string? level) => level is not null && Levels.Contains(level, StringComparer.Ordinal);

    /// <summary>The text with its severity marker in front of it.</summary>
    public static string Prefixed(string level, string text) => Prefix(level) + text;

    /// <summary>The reverse operation. It must receive the severity, not infer it from text.</summary>
    public static string Unprefixed(string level, string text)
    {
        // The level may be anything, since unknown levels yield an empty prefix, but the text must
        // not be null.
        ArgumentNullException.ThrowIfNull(text);
        string prefix = Prefix(level);
        // Only a leading prefix that exactly matches the given level is cut; text without it comes
        // back unchanged, so unprefixing twice is harmless.
        return prefix.Length > 0 && text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..] : text;
    }

    /// <summary>
    /// Info and unknown levels get no prefix, so an info notice reads as plain text; "warning"
    /// becomes "WARNING: ".
    /// </summary>
    static string Prefix(string level) => level == Info || !Known(level) ? "" : $"{level.ToUpperInvariant()}: ";
}
