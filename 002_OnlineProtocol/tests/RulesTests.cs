/*
 * Fixes how the shared rule helpers behave at their edges: notice prefixes, host rule steps and
 * lookup, ranges a host types in, custom machine parts, course and machine names, the bounds on
 * live race data, and colour distance. Each test sits just inside and just outside a limit and
 * expects the helper to accept, clamp or refuse.
 */
namespace Online.Protocol.Tests;

public class RulesTests
{
    [Fact]
    public void Notices_PrefixKnownLevelsAndReserveSystemNames()
    {
        // Reserved matches the whole word after trimming, so " system " is reserved but "systems"
        // is not. A level spelled differently from its constant, as with "Warning", is not Known.
        Assert.True(Notices.Reserved(" system "));
        Assert.False(Notices.Reserved("systems"));
        Assert.True(Notices.Known(Notices.Urgent));
        Assert.False(Notices.Known("Warning"));
        Assert.Equal("WARNING: servers restart", Notices.Prefixed(Notices.Warning, "servers restart"));
        // Info and unknown levels add no prefix. Unprefixed removes only the prefix of the level
        // it is given and leaves another level's prefix in place.
        Assert.Equal("hello", Notices.Prefixed(Notices.Info, "hello"));
        Assert.Equal("hello", Notices.Prefixed("loud", "hello"));
        Assert.Equal("servers restart", Notices.Unprefixed(Notices.Warning, "WARNING: servers restart"));
        Assert.Equal("URGENT: now", Notices.Unprefixed(Notices.Warning, "URGENT: now"));
    }

    [Fact]
    public void HostRules_TakeAndKeepValuesOnTheirSteps()
    {
        HostRule mines = HostRules.MinesReturn;

        // Takes accepts only values the rule allows as they stand: 0 and 100 pass, while 75 and
        // the out-of-range 5050 do not.
        Assert.True(mines.Takes(0));
        Assert.True(mines.Takes(100));
        Assert.False(mines.Takes(75));
        Assert.False(mines.Takes(5050));
        // Kept moves a value onto an accepted step and clamps anything past the top: 49 gives 0,
        // 74 gives 50, 75 gives 100, and 9999 gives 5000.
        Assert.Equal(0, mines.Kept(49));
        Assert.Equal(50, mines.Kept(74));
        Assert.Equal(100, mines.Kept(75));
        Assert.Equal(5000, mines.Kept(9999));
        // Laps refuses 100 and clamps both ways, so -3 becomes 0 and 100 becomes 99.
        Assert.False(HostRules.Laps.Takes(100));
        Assert.Equal(0, HostRules.Laps.Kept(-3));
        Assert.Equal(99, HostRules.Laps.Kept(100));

        // Named returns the same instance as the static field and matches exactly, so "Laps" finds
        // nothing.
        Assert.Same(HostRules.Laps, HostRules.Named("laps"));
        Assert.Null(HostRules.Named("Laps"));
        Assert.Equal(RuleReach.Server, HostRules.Named("latency-limit")!.Reach);
        Assert.Equal(RuleReach.Together, HostRules.Named("vote-seconds")!.Reach);
        // These pin the total rule count and the exact members and order of Alone, so adding or
        // moving a rule means updating both.
        Assert.Equal(23, HostRules.All.Count);
        Assert.Equal([HostRules.Laps, HostRules.BoostStart, HostRules.Restore, HostRules.MinesReturn,
            HostRules.MachineSetting, HostRules.StatPack], HostRules.Alone);
    }

    [Fact]
    public void SettingRange_ParsesWhatAHostTypes()
    {
        // Parse trims the spaces around numbers and the dash and maps the exact word "choose" to
        // the shared Free instance. It returns null for reversed bounds, "-5", 101, "Choose" or
        // null.
        Assert.Same(SettingRange.Free, SettingRange.Parse("choose"));
        Assert.Equal(new SettingRange(80, 100), SettingRange.Parse(" 80 - 100 "));
        Assert.Equal(SettingRange.Only(50), SettingRange.Parse("50"));
        Assert.Null(SettingRange.Parse("90-80"));
        Assert.Null(SettingRange.Parse("-5"));
        Assert.Null(SettingRange.Parse("101"));
        Assert.Null(SettingRange.Parse("Choose"));
        Assert.Null(SettingRange.Parse(null));
        // Text leaves out spaces, and writes a single value without a dash. Clamp pulls a value
        // outside the range to the nearer bound: 50 becomes 80 and 120 becomes 100.
        Assert.Equal("80-100", new SettingRange(80, 100).Text);
        Assert.Equal("50", SettingRange.Only(50).Text);
        Assert.Equal(80, new SettingRange(80, 100).Clamp(50));
        Assert.Equal(100, new SettingRange(80, 100).Clamp(120));
        Assert.Equal(SettingRange.Only(100), SettingRange.QuickPlay);
    }

    [Fact]
    public void CustomMachine_IsCheckedPartByPart()
    {
        // The starting parts are 0, 25, 50 and 40 with three colours, and all of them pass. Each
        // case below moves one field past what is accepted.
        CustomMachine machine = new(0, 25, 50, 40, [0, 0x12345601, 0]);

        Assert.Null(machine.Problem());
        Assert.Same(machine, CustomMachine.Checked(machine));
        // Body 25, cockpit 24, booster 75 and pilot 41 each fail, and the message starts by naming
        // the part that failed.
        Assert.StartsWith("the body", (machine with { Body = 25 }).Problem());
        Assert.StartsWith("the cockpit", (machine with { Cockpit = 24 }).Problem());
        Assert.StartsWith("the booster", (machine with { Booster = 75 }).Problem());
        Assert.StartsWith("the pilot", (machine with { Pilot = 41 }).Problem());
        // Changing only the last byte of one colour, from 01 to 02, is enough to be refused.
        Assert.StartsWith("a colour's last byte", (machine with { Colors = [0, 0x12345602, 0] }).Problem());
        Assert.Equal("three colours, one a part, or none", (machine with { Colors = [] }).Problem());
        // Null colours count as none and pass, while an empty array is refused. Checked returns
        // null for a bad machine rather than throwing.
        Assert.Null((machine with { Colors = null }).Problem());
        Assert.Null(CustomMachine.Checked(machine with { Pilot = -1 }));
    }

    [Fact]
    public void Names_CoverCoursesStoryChaptersAndMachines()
    {
        // Courses 37 to 45 are story chapters 1 to 9. Some chapters, such as 39, have their own
        // name, and a course with no name falls back to "Course N".
        Assert.Equal("Mute City: Twist Road", CourseNames.Name(1));
        Assert.Equal("Story: Chapter 2", CourseNames.Name(38));
        Assert.Equal("Story: High-Stakes Jumps", CourseNames.Name(39));
        Assert.Equal("Course 2", CourseNames.Name(2));
        Assert.Equal(1, CourseNames.StoryChapter(37));
        Assert.Equal(9, CourseNames.StoryChapter(45));
        Assert.Null(CourseNames.StoryChapter(46));
        Assert.Null(CourseNames.StoryChapter(36));
        // No course in the default pool may be named by the "Course N" fallback, which is caught
        // here because that name would contain its own number.
        Assert.All(CoursePool.Default, course => Assert.DoesNotContain(course.ToString(), CourseNames.Name(course)));
        // Has accepts 40 and refuses 41 and -1, and Names holds exactly Count entries.
        Assert.True(GameMachines.Has(40));
        Assert.False(GameMachines.Has(41));
        Assert.False(GameMachines.Has(-1));
        Assert.Equal(GameMachines.Count, GameMachines.Names.Count);
        Assert.Equal("Blue Falcon", GameMachines.Names[6]);
    }

    [Fact]
    public void LiveRace_BoundsEveryField()
    {
        // Racer(3) from ControlProtocolTests must pass. Each edit below then pushes one field just
        // past its bound.
        RacerLive racer = ControlProtocolTests.Racer(3);

        Assert.True(racer.InRange());
        // MaxMs itself is allowed, but -1 and MaxMs+1 are not. A seat equal to Seats is out, and
        // NaN, infinite or huge floats are refused.
        Assert.True((racer with { BestLapMs = RacerLive.MaxMs }).InRange());
        Assert.False((racer with { BestLapMs = -1 }).InRange());
        Assert.False((racer with { Seat = RacerLive.Seats }).InRange());
        Assert.False((racer with { Kos = RacerLive.MaxCount + 1 }).InRange());
        Assert.False((racer with { TotalMs = RacerLive.MaxMs + 1 }).InRange());
        Assert.False((racer with { Speed = float.NaN }).InRange());
        Assert.False((racer with { Distance = float.PositiveInfinity }).InRange());
        Assert.False((racer with { Z = -2e9f }).InRange());

        // The second number passes at 29 and fails at 30, and a negative first number fails. One
        // bad racer makes the whole snapshot out of range.
        Assert.True(new RaceSnapshot(0, 29, []).InRange());
        Assert.True(new RaceSnapshot(10, 0, [racer]).InRange());
        Assert.False(new RaceSnapshot(10, 30, [racer]).InRange());
        Assert.False(new RaceSnapshot(-1, 0, [racer]).InRange());
        Assert.False(new RaceSnapshot(10, 0, [racer, racer with { Lap = -1 }]).InRange());
    }

    [Fact]
    public void Rgb_DistanceIsEuclideanWithoutWrapping()
    {
        // The distance is plain Euclidean over the channel differences: 10 to 200 is 190, with no
        // wrap-around. Black to white is 255·√3, checked to 9 decimal places.
        Assert.Equal(255, new Rgb(255, 0, 0).DistanceTo(new Rgb(0, 0, 0)));
        Assert.Equal(190, new Rgb(10, 0, 0).DistanceTo(new Rgb(200, 0, 0)));
        Assert.Equal(255 * Math.Sqrt(3), new Rgb(0, 0, 0).DistanceTo(new Rgb(255, 255, 255)), 9);
        Assert.Equal(0, new Rgb(7, 8, 9).DistanceTo(new Rgb(7, 8, 9)));
    }
}
