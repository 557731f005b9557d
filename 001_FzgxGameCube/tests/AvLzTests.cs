using System.Buffers.Binary;
using System.Text;
using Fzgx.GameCube.Compression;

namespace Fzgx.GameCube.Tests;

public class AvLzTests
{
    [Fact]
    public void Compress_RoundTripsAndShrinksRepeats()
    {
        // A run that a match copies from itself, zeros the empty window already holds, and repeats.
        byte[] data = Encoding.ASCII.GetBytes(new string('a', 40) + "\0\0\0\0\0"
            + string.Concat(Enumerable.Repeat("course data, ", 40)) + "end");

        byte[] file = AvLz.Compress(data);

        Assert.True(file.Length < data.Length / 4);
        Assert.Equal(file.Length - 8, BinaryPrimitives.ReadInt32LittleEndian(file));
        Assert.Equal(data, AvLz.Decompress(file));
    }

    [Fact]
    public void Decompress_TakesEitherSizeFieldForm()
    {
        byte[] data = [1, 2, 3, 1, 2, 3, 1, 2, 3, 4];
        byte[] file = AvLz.Compress(data);
        BinaryPrimitives.WriteInt32LittleEndian(file, file.Length);

        Assert.Equal(data, AvLz.Decompress(file));
    }

    [Theory]
    [InlineData(new byte[] { 9, 0, 0, 0, 1, 0, 0, 0, 0xFF, 0x41 })]      // counts neither form
    [InlineData(new byte[] { 2, 0, 0, 0, 3, 0, 0, 0, 0x00, 0x12 })]      // a match cut after one byte
    [InlineData(new byte[] { 2, 0, 0, 0, 5, 0, 0, 0, 0xFF, 0x41 })]      // fewer bytes than the header says
    public void Decompress_RefusesBrokenFiles(byte[] file)
        => Assert.Throws<InvalidDataException>(() => AvLz.Decompress(file));
}
