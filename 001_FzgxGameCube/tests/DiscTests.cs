/*
 * Tests disc reading and image conversion against a 32 KiB GameCube image that BuildDisc makes in
 * memory. Each test writes the image to its own temporary folder and opens it with GcmDisc. It
 * then checks the game id, the title, the nested file list and the file contents. The broken
 * variants overwrite one big-endian word of the valid image. The conversion tests run dolphin-tool
 * twice: first directly to make an RVZ, then through DolphinToolConverter to turn it back into an
 * ISO. They check that no '.converting' file is left after success, failure or cancellation.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Fzgx.GameCube.Disc;

namespace Fzgx.GameCube.Tests;

public class DiscTests : IDisposable
{
    /// <summary>
    /// Conversion tests start this executable, so dolphin-tool must be installed at this path.
    /// </summary>
    private const string Tool = "/usr/games/dolphin-tool";
    /// <summary>
    /// Offset of the file table; BuildDisc also writes it into the header word at 0x424.
    /// </summary>
    private const int FstAt = 0x2540;

    /// A 32 KiB disc: the folder "opening" holding "logo.bin", then "readme.txt" at the root.
    internal static byte[] BuildDisc()
    {
        // The game id goes at 0, the disc magic at 0x1C and the title at 0x20; file data goes at
        // 0x4000 and 0x5000, and every other byte stays zero.
        byte[] image = new byte[0x8000];
        Encoding.ASCII.GetBytes("GTST01").CopyTo(image, 0);
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x1C), GcmDisc.DiscMagic);
        Encoding.ASCII.GetBytes("Test Disc").CopyTo(image, 0x20);
        // The name table holds names at offsets 0, 8 and 17. The last entry field is a folder's
        // end index or a file's size: the root ends at 4, and "opening" at index 1 ends at 3, so
        // it holds only entry 2 (logo.bin), while readme.txt is back at the root.
        byte[] names = Encoding.ASCII.GetBytes("opening\0logo.bin\0readme.txt\0");
        (byte Directory, int Name, uint OffsetOrParent, uint SizeOrEnd)[] entries =
            [(1, 0, 0, 4), (1, 0, 0, 3), (0, 8, 0x4000, 5), (0, 17, 0x5000, 3)];
        for (int i = 0; i < entries.Length; i++)
        {
            // Each entry is 12 bytes: the folder flag in byte 0, the name offset in bytes 2-3 with
            // byte 1 left zero, then two big-endian words.
            Span<byte> entry = image.AsSpan(FstAt + i * 12, 12);
            entry[0] = entries[i].Directory;
            BinaryPrimitives.WriteUInt16BigEndian(entry[2..], (ushort)entries[i].Name);
            BinaryPrimitives.WriteUInt32BigEndian(entry[4..], entries[i].OffsetOrParent);
            BinaryPrimitives.WriteUInt32BigEndian(entry[8..], entries[i].SizeOrEnd);
        }
        names.CopyTo(image, FstAt + entries.Length * 12);
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x424), FstAt);
        // The table size is 48 entry bytes plus 28 name bytes, 76 in all.
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(0x428), (uint)(entries.Length * 12 + names.Length));
        Encoding.ASCII.GetBytes("hello").CopyTo(image, 0x4000);
        Encoding.ASCII.GetBytes("abc").CopyTo(image, 0x5000);
        return image;
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder, which Dispose
    /// deletes with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("fzgx-disc-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Open_ListsNestedFilesAndReadsThem()
    {
        string path = Path.Combine(_folder, "game.iso");
        File.WriteAllBytes(path, BuildDisc());

        using GcmDisc disc = GcmDisc.Open(path);

        Assert.Equal("GTST01", disc.GameId);
        Assert.Equal("Test Disc", disc.Title);
        // Only files are listed, with folder names joined by '/'.
        Assert.Equal([new DiscFile("opening/logo.bin", 0x4000, 5), new DiscFile("readme.txt", 0x5000, 3)], disc.Files);
        // Lookup ignores case but needs the full path.
        Assert.True(disc.Contains("OPENING/logo.bin"));
        Assert.False(disc.Contains("logo.bin"));
        Assert.Equal("hello"u8.ToArray(), disc.ReadFile("opening/logo.bin"));
        Assert.Throws<FileNotFoundException>(() => disc.ReadFile("missing.bin"));
    }

    /// <summary>
    /// The cases are: no magic; a table size of 0x8000 from 0x2540, which passes the 32 KiB end; a
    /// word of the logo.bin entry; and "opening" ending at 1, its own index.
    /// </summary>
    [Theory]
    [InlineData(0x1C, 0u)]         // no disc magic
    [InlineData(0x428, 0x8000u)]   // the file table runs past the image
    [InlineData(FstAt + 32, 0x7FFEu)] // logo.bin (5 bytes) runs past the image
    [InlineData(FstAt + 20, 1u)]   // the folder ends before itself
    public void Constructor_RefusesABrokenImage(int at, uint value)
    {
        byte[] image = BuildDisc();
        BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(at), value);

        Assert.Throws<InvalidDataException>(() => new GcmDisc(new MemoryStream(image)));
    }

    [Fact]
    public async Task ConvertAsync_TurnsAnRvzBackIntoTheSameDisc()
    {
        string iso = Path.Combine(_folder, "game.iso"), rvz = Path.Combine(_folder, "game.rvz");
        File.WriteAllBytes(iso, BuildDisc());
        using (Process made = Process.Start(Tool, ["convert", "--format=rvz", "--block_size=131072",
                   "--compression=zstd", "--compression_level=5", "--input=" + iso, "--output=" + rvz]))
        {
            await made.WaitForExitAsync();
            Assert.Equal(0, made.ExitCode);
        }
        // The test never creates the 'out' folder, so ConvertAsync is expected to write into a
        // folder that does not yet exist.
        string back = Path.Combine(_folder, "out", "back.iso");

        Assert.True(DolphinToolConverter.NeedsConversion(rvz));
        await new DolphinToolConverter(Tool).ConvertAsync(rvz, back);

        using GcmDisc disc = GcmDisc.Open(back);
        Assert.Equal("GTST01", disc.GameId);
        Assert.Equal("Test Disc", disc.Title);
        Assert.Equal("abc"u8.ToArray(), disc.ReadFile("readme.txt"));
        Assert.False(File.Exists(back + ".converting"));

        // A cancelled conversion stops the tool, which then writes no partial file.
        string cancelled = Path.Combine(_folder, "cancelled.iso");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new DolphinToolConverter(Tool).ConvertAsync(rvz, cancelled, new CancellationToken(canceled: true)));
        // The wait gives the stopped tool time to exit before the check for a partial file.
        await Task.Delay(1000);
        Assert.False(File.Exists(cancelled + ".converting"));
    }

    [Fact]
    public async Task ConvertAsync_LeavesNothingBehindWhenTheToolFails()
    {
        string empty = Path.Combine(_folder, "empty.gcz"), output = Path.Combine(_folder, "empty.iso");
        File.WriteAllBytes(empty, []);
        // A stale '.converting' file must also be gone after the failed run.
        File.WriteAllText(output + ".converting", "stale");
        DolphinToolConverter converter = new(Tool);

        // An empty .gcz makes the tool fail, which surfaces as InvalidOperationException and
        // leaves neither file behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => converter.ConvertAsync(empty, output));
        Assert.False(File.Exists(output));
        Assert.False(File.Exists(output + ".converting"));
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => converter.ConvertAsync(Path.Combine(_folder, "missing.rvz"), output));
    }

    [Fact]
    public void CreateStartInfo_PassesFullPathsAsSingleArguments()
    {
        // ArgumentList keeps a path with a space as one argument, and both paths are made absolute
        // against the current directory.
        ProcessStartInfo start = new DolphinToolConverter(Tool).CreateStartInfo("my game.wia", "out.iso");

        Assert.Equal(Tool, start.FileName);
        Assert.Equal(["convert", "--format=iso", "--input=" + Path.GetFullPath("my game.wia"),
            "--output=" + Path.GetFullPath("out.iso")], start.ArgumentList);
        Assert.True(DolphinToolConverter.NeedsConversion("GAME.GCZ"));
        Assert.False(DolphinToolConverter.NeedsConversion("game.iso"));
    }
}
