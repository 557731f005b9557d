using System.Collections.Generic;

namespace Online.Protocol;

/// <summary>The game's machines: their count and their names, by id.</summary>
public static class GameMachines
{
    /// <summary>How many machines the game has.</summary>
    public const int Count = 41;

    /// <summary>How many machines a CPU may select.</summary>
    public const int CpuCount = 41;

    /// <summary>Whether a machine id is one of the game's machines (0-40).</summary>
    public static bool Has(int id) => id is >= 0 and < Count;

    /// <summary>The machines' names, by id.</summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        "Red Gazelle", "White Cat", "Golden Fox", "Iron Tiger", "Fire Stingray", "Wild Goose",
        "Blue Falcon", "Deep Claw", "Great Star", "Little Wyvern", "Mad Wolf", "Super Piranha",
        "Death Anchor", "Astro Robin", "Big Fang", "Sonic Phantom", "Green Panther", "Hyper Speeder",
        "Space Angler", "King Meteor", "Queen Meteor", "Twin Noritta", "Night Thunder", "Wild Boar",
        "Blood Hawk", "Wonder Wasp", "Mighty Typhoon", "Mighty Hurricane", "Crazy Bear", "Black Bull",
        "Dark Schneider", "Fat Shark", "Cosmic Dolphin", "Pink Spider", "Magic Seagull", "Silver Rat",
        "Spark Moon", "Bunny Flash", "Groovy Taxi", "Rolling Turtle", "Rainbow Phoenix",
    ];
}
