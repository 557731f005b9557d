namespace Online.Protocol;

/// Named values the protocol's bytes carry, stated once: packet lengths and the files' identifications.
public static class GameFacts
{
    /// The marks and versions of the files, and the offsets and sizes of what they hold.
    public static class Files
    {
        /// A recorded race's mark and its versions.
        public const string ReplayMark = "FZRP";
        /// <summary>
        /// Each newer version number marks a change to the replay's layout.
        /// </summary>
        public const ushort ReplayVersion = 2;
        public const ushort ReplayVersionStats = 3;
        public const ushort ReplayVersionCustom = 4;
        public const ushort ReplayVersionMines = 5;
        public const ushort ReplayVersionSeats = 6;

        /// A recorded race's sections: its frames, its lineup and its results.
        public const string ReplayFramesMark = "FZRF";
        public const string ReplayLineupMark = "FZRL";
        /// <summary>
        /// The lineup section's size in bytes.
        /// </summary>
        public const uint ReplayLineupSize = 124;
        public const string ReplayResultsMark = "FZRS";

        public const string ImageMark = "FZMD";
        public const uint ImageVersion = 2;

        public const string PatchesMark = "FZPT";
        public const string SlotMark = "FZSI";
        public const string RaceMark = "FZRC";
        public const string StateDumpMark = "FZST";
        public const uint BundleVersion = 2;
        public const uint PatchListVersion = 1;

        /// A car entry's block size and how many machine words it holds.
        public const uint CarBlock = 180;
        public const uint CarMachines = 41;

        /// Where a car's names and parts are.
        public const uint CarNamesAt = 0x1CE0;
        public const uint CarPartsAt = 7_940;

        /// The parts' colour palette: its paint slot, offset and number of colours.
        public const uint PartPaintSlot = 1;
        public const uint PartsColorsAt = 1_492_824;
        public const uint PartsColors = 4;

        /// How many parts a car has, and where their names and a car's bytes are.
        public const uint CarParts = 75;
        public const uint CarPartNamesAt = 0x53C0;
        public const uint CarBytesAt = 0x48;

        /// A stat entry's size and the stats file's format.
        public const uint StatEntry = 6;
        public const byte StatFormat = 1;

        /// <summary>
        /// The block a pack's constants are given under.
        /// </summary>
        public const byte ConstBlock = 240;

        /// Offsets of module constants.
        public const uint ModuleBoostEnergyUse = 1_442_224;
        public const uint ModuleSpeedCap = 1_442_352;
        public const uint ModuleDashPlate = 160_388;
        public const uint ModuleDashPool = 1_441_616;

        /// A course's nodes and checkpoints: counts, sizes and offsets.
        public const uint ColiNodes = 8;
        public const uint ColiNodeSize = 12;
        public const uint ColiCheckpointSize = 80;
        public const uint ColiCheckpointNormal = 12;
        public const uint ColiCheckpointOrigin = 24;
        public const uint ColiCheckpointWidth = 72;

        /// The starts' colour.
        public const uint MapStartColour = 16_775_936;
    }

    /// The limits the rules and the wire keep to.
    public static class Limits
    {
        /// The most seats a room has.
        public const int Seats = 30;

        /// The fewest racers a race may have.
        public const int RacersMin = 1;

        /// A nickname's size in bytes, and how much of it is shown.
        public const uint NameSize = 32;
        public const int NameShown = 16;

        /// How many records are kept.
        public const int Record = 6;

        /// <summary>
        /// The size of one input slot.
        /// </summary>
        public const uint InputSlot = 8;

        /// The length of the input ring, in steps.
        public const uint RingSteps = 1_024;

        /// The range of a race's lap count.
        public const int LapsMin = 0;
        public const int LapsMax = 99;

        public const int CpuLevelMax = 3;

        /// Each setting rule's top value.
        public const int SettingMax = 100;

        /// The most a finish time limit may be, in seconds.
        public const int FinishLimitMax = 600;

        /// The most a mine's regeneration may be, and the step it moves in.
        public const int MineRegenMax = 5_000;
        public const int MineRegenStep = 50;

        /// How many ticks after it is sent an input lands.
        public const uint InputDelay = 2;

        /// <summary>
        /// The most untracked entries that are allowed.
        /// </summary>
        public const uint MaxUntracked = 32;
    }

    /// The wire: the framing packets share, each packet's lengths, and the point at which messages
    /// change shape.
    public static class Wire
    {
        /// The one version every path in this protocol speaks.
        public const byte RelayVersion = 3;

        /// A packet starts `FZ`, and its header is `HeaderSize` bytes.
        public const string WireMark = "FZ";
        /// <summary>
        /// The header is the two-byte `FZ` mark and two more bytes.
        /// </summary>
        public const int HeaderSize = 4;

        /// <summary>
        /// These tags match the values of `PacketType`, and changing one here means changing it
        /// there too.
        /// </summary>
        public const byte PacketPing       = 1;
        public const byte PacketPong       = 2;
        public const byte PacketJoin       = 3;
        public const byte PacketJoined     = 4;
        public const byte PacketReady      = 5;
        public const byte PacketGo         = 6;
        public const byte PacketInput      = 7;
        public const byte PacketOfficial   = 8;
        public const byte PacketChecksum   = 9;
        public const byte PacketDesync     = 10;
        public const byte PacketSeatLeft   = 11;
        public const byte PacketSeatBack   = 12;
        public const byte PacketOver       = 13;

        /// <summary>
        /// The `Len` values are payload lengths; an input or official packet has a fixed head
        /// followed by its frames.
        /// </summary>
        public const int LenPing       = 12;
        public const int LenPong       = 12;
        /// <summary>
        /// A pong four bytes longer than `LenPong`.
        /// </summary>
        public const int LenPongTimed  = 16;
        public const int LenJoin       = 8;
        public const int LenJoined     = 22;
        public const int LenReady      = 16;
        public const int LenGo         = 8;
        public const int LenInputHead  = 25;
        public const int LenOfficialHead = 9;
        public const int LenChecksum   = 24;
        public const int LenDesync     = 4;
        public const int LenSeatLeft   = 1;
        public const int LenSeatBack   = 5;
        public const int LenOver       = 20;

        /// At most this many frames ride one packet, and one datagram is no bigger
        /// than `MaxPayload` of payload.
        public const uint MaxFrames = 20;
        /// <summary>
        /// Frames per packet are held to `MaxFrames`, and the whole payload to `MaxPayload` bytes.
        /// </summary>
        public const int MaxPayload = 1200;

        /// A steering byte's top bit.
        public const byte AiSteer = 0x80;

        /// The joined packet's flags.
        public const byte JoinedReturning = 1;
        /// <summary>
        /// The same bits as `JoinedFlags.Returning` and `JoinedFlags.Over`.
        /// </summary>
        public const byte JoinedOver = 2;

        /// The exit reasons: the race was over, or the racer left while it ran.
        public const int ExitRaceOver = 3;
        public const int ExitLeftRacing = 4;
    }
}
