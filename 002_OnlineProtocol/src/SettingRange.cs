namespace Online.Protocol;

using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>
/// A setting is an integer from 0 to 100. A host names a range inside it, and the guest may sit
/// anywhere in that range. <see cref="Parse"/> reads what a host types.
/// </summary>
public sealed record SettingRange(int Low, int High)
{
    /// <summary>All of it.</summary>
    public static SettingRange Free { get; } = new(0, 100);

    /// <summary>The default machine's fixed setting. A quick play track holds it and takes nothing else.</summary>
    public static SettingRange QuickPlay { get; } = Only(HostRules.MachineSetting.Default);

    public static SettingRange Only(int setting) => new(setting, setting);

    /// <summary>True when the range names one value. Computed, so no surface serializes what the two ends already hold.</summary>
    [JsonIgnore] public bool IsFixed => Low == High;

    /// <summary>All of 0-100.</summary>
    [JsonIgnore] public bool IsFree => Low == 0 && High == 100;

    /// <summary>The range stays inside 0-100, low end first.</summary>
    [JsonIgnore] public bool IsSound => Low >= 0 && Low <= High && High <= 100;

    /// <summary>
    /// Pulls a guest's pick into the range; with 80-100, a pick of 50 becomes 80 and 120 becomes
    /// 100.
    /// </summary>
    public int Clamp(int setting) => Math.Min(Math.Max(setting, Low), High);

    /// <summary>How it reads back. One number on its own.</summary>
    [JsonIgnore]
    public string Text => IsFixed ? Invariant(Low) : Invariant(Low) + "-" + Invariant(High);

    /// <summary>
    /// Parses "choose", a number, or "low-high". Null for anything else, or for a range that
    /// steps outside 0-100.
    /// </summary>
    public static SettingRange Parse(string? text)
    {
        // Trimming first lets " 80-100 " parse, while "choose" must still match exactly and in
        // lower case.
        text = text?.Trim();
        if (text == "choose") return Free;
        var parts = text is null ? null : text.Split('-');
        // Only one number or one pair is taken. NumberStyles.None refuses signs, so "-5" splits
        // into an empty part and "5" and fails.
        if (parts is not ([_] or [_, _])
            || parts.Any(p => !int.TryParse(p.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))) return null;
        // The check above already proved each part parses, so int.Parse cannot throw here.
        int low = int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
        var range = new SettingRange(low,
            parts.Length == 1 ? low : int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture));
        // A reversed range such as "90-80" or an end past 100 parses as numbers but returns null.
        return range.IsSound ? range : null;
    }

    private static string Invariant(int v) => v.ToString(CultureInfo.InvariantCulture);

    public static string Taken { get; } = "0 to 100, a range LOW-HIGH inside it (80-100), or choose";
}
